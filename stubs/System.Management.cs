// A stand-in for WMI's System.Management off Windows, where WMI can't be had. It holds only what
// check_defrag calls and serves the Win32_Volume instances of a text file named by the environment
// variable WMI_VOLUMES: one volume a line, four fields separated by white space: Name (C:\), the
// return code of DefragAnalysis, DefragRecommended (True/False) and FilePercentFragmentation.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        /// <summary>
        /// Connect does nothing in this stub and the scope's path is ignored, unlike
        /// System.Management, where Connect binds to that WMI namespace and throws if it cannot.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly uint defragReturnCode;
        readonly bool defragRecommended;
        readonly uint filePercentFragmentation;

        internal ManagementObject(string[] fields)
        {
            defragReturnCode = uint.Parse(fields[1]);
            defragRecommended = bool.Parse(fields[2]);
            filePercentFragmentation = uint.Parse(fields[3]);
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "DefragAnalysis")
            {
                throw new ManagementException("Method not found: " + methodName);
            }
            if (defragReturnCode == 0)
            {
                ManagementBaseObject defragAnalysis = new ManagementBaseObject();
                defragAnalysis.Properties["FilePercentFragmentation"] = filePercentFragmentation;
                args[0] = defragRecommended;
                args[1] = defragAnalysis;
            }
            return defragReturnCode;
        }
    }

    public class ManagementObjectSearcher
    {
        /// <summary>
        /// Only a query of this one shape is served here, and any other WQL query throws, whereas
        /// WMI would run it.
        /// </summary>
        static readonly Regex VolumeByName = new Regex(@"^SELECT \* FROM Win32_Volume WHERE Name = '((?:[^\\']|\\.)*)'$", RegexOptions.IgnoreCase);

        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObject[] Get()
        {
            Match match = VolumeByName.Match(query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");

            List<ManagementObject> volumes = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_VOLUMES")))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // WMI compares strings without regard to case.
                if (string.Equals(fields[0], name, StringComparison.OrdinalIgnoreCase))
                {
                    volumes.Add(new ManagementObject(fields));
                }
            }
            return volumes.ToArray();
        }
    }
}
