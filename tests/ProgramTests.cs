/*
 * Runs the built check_defrag plugin as a separate dotnet process for each case and checks the one
 * line it prints and its exit code. Run points the child at a volumes file through WMI_VOLUMES.
 * The theory rewrites the same volumes.txt in the output folder before each case. The facts cover
 * an argument without a colon and a volumes file that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace check_defrag.Tests
{
    // Main ends in Environment.Exit, so each case runs the built plugin as a child process.
    public class ProgramTests
    {
        static string Run(string volumesFile, string arguments, out int exitCode)
        {
            // The working directory is the test output folder, so check_defrag.dll must be copied
            // there for the child to start.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "check_defrag.dll " + arguments);
            start.WorkingDirectory = AppContext.BaseDirectory;
            start.RedirectStandardOutput = true;
            start.Environment["WMI_VOLUMES"] = volumesFile;
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// Each volumes row is Name, return code, DefragRecommended and fragmentation percent. For
        /// example, the third row asks only for d:, so c: is left out of the text and the figures,
        /// and d: being recommended gives exit code 2.
        /// </summary>
        [Theory]
        [InlineData("C:\\ 0 False 4\nD:\\ 0 False 9", "c: d:", "you don't have to defrag c: and d:|c_file_fragmentation=4% d_file_fragmentation=9% ", 0)]
        [InlineData("C:\\ 0 False 4\nD:\\ 0 True 9\nF:\\ 0 True 31", "c: d: f:", "you are checking c:,d: and f:, you have to defrag d: and f:|c_file_fragmentation=4% d_file_fragmentation=9% f_file_fragmentation=31% ", 2)]
        [InlineData("C:\\ 0 False 4\nD:\\ 0 True 9", "d:", "you have to defrag d:|d_file_fragmentation=9% ", 2)]
        [InlineData("C:\\ 0 False 4\nE:\\ 5 False 0", "c: e:", "Defrag Engine has failed on disk e:, return code is: 5 => Corrupt Master File Table Detected", 3)]
        [InlineData("C:\\ 0 False 4", "c: x:", "Disk x: was not found", 3)]
        public void PrintsTheStatusLineAndExitsWithItsCode(string volumes, string arguments, string expected, int expectedExitCode)
        {
            string volumesFile = Path.Combine(AppContext.BaseDirectory, "volumes.txt");
            File.WriteAllText(volumesFile, volumes);

            int exitCode;
            string output = Run(volumesFile, arguments, out exitCode);

            // The whole line must match, including the newline that ends it.
            Assert.Equal(expected + Environment.NewLine, output);
            Assert.Equal(expectedExitCode, exitCode);
        }

        [Fact]
        public void ArgumentWithoutColonPrintsUsageAndExitsUnknown()
        {
            int exitCode;
            // This path does not exist, so the case expects the colon check to fail before any
            // volumes file is read.
            string output = Run("unused", "c: d", out exitCode);

            Assert.Contains("check_defrag.exe <disk 1> [disk 2] [disk n]", output);
            Assert.Equal(3, exitCode);
        }

        [Fact]
        public void UnreadableVolumesFileExitsUnknown()
        {
            string missing = Path.Combine(AppContext.BaseDirectory, "missing.txt");

            int exitCode;
            string output = Run(missing, "c:", out exitCode);

            // The message is the one that File.ReadAllLines in the stub's Get raises for the
            // missing path.
            Assert.Equal("An exception has occurred: Could not find file '" + missing + "'." + Environment.NewLine, output);
            Assert.Equal(3, exitCode);
        }
    }
}
