/*
 * Checks the local Windows volumes named on the command line for fragmentation through WMI and
 * reports the result as a Nagios plugin. Each argument must contain a colon; each is looked up as
 * a Win32_Volume and analysed with its DefragAnalysis method. Volumes are sorted into those that
 * need a defrag and those that do not, and each analysed volume's file fragmentation percentage is
 * added to the performance data. The process ends with exit code 0 (OK), 2 (CRITICAL, at least one
 * volume needs a defrag) or 3 (UNKNOWN, bad arguments, missing volume, failed analysis or
 * exception).
 */
using System;
using System.Collections;
using System.Management;

namespace check_defrag
{
	/// <summary>
	/// Check Windows disks for defrag with WMI and Nagios
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
            // Accumulators filled by the argument loop and the per-volume loop; the
            // comma-separated strings are turned into readable lists only after their loops end.
            ArrayList disk_selected_list = new ArrayList();
            ArrayList disk_to_defrag = new ArrayList();
            string disk_string_all = "";
            string disk_to_defrag_string = "";
            string percentage_file_fragmentation = "";
            string disk_string = "";

            try 
            {
                // With no arguments the usage text is printed and the run ends UNKNOWN.
                if (args.Length == 0)
                {
                    Manual();
                    Environment.Exit(3);
                }

                // Any single argument without a colon aborts the whole run, so "c:" is accepted
                // but "c" is rejected.
                for (int i = 0; i < args.Length; i++) 
                { 
                    if (args [i].IndexOf(":") != -1)
                    {
                        disk_selected_list.Add(args[i]);
                        disk_string = disk_string + args[i] + ",";
                    } else {
                    	Manual();
                    	Environment.Exit(3);
                    }
                }

                // Turns the trailing-comma list into prose. For "c:,d:,e:," the split gives 4
                // pieces, 3 > 1, so the last comma is dropped ("c:,d:,e:"), " and " is inserted
                // before the new last comma ("c:,d: and ,e:"), and that comma is removed, giving
                // "c:,d: and e:". A single "c:," only loses its trailing comma.
                if (disk_string.Split(',').Length - 1 > 1) 
                { 
                    disk_string = disk_string.Remove(disk_string.LastIndexOf(","));
                    disk_string = disk_string.Insert(disk_string.LastIndexOf(","), " and ");
                    disk_string = disk_string.Remove(disk_string.LastIndexOf(","), 1);
                } else {
                    disk_string = disk_string.Remove(disk_string.LastIndexOf(","));
                }

                // Scope on the local machine's root\CIMV2 namespace, where Win32_Volume lives.
                ManagementScope ms = new ManagementScope("\\\\" + Environment.MachineName + "\\root\\CIMV2");
    
                foreach (string s in disk_selected_list)
                {
                    // Volume names end in a backslash, so "c:" becomes the filter Name = 'c:\\',
                    // with backslashes doubled and quotes escaped as WQL string literals require.
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Volume WHERE Name = '" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "\\\\'");
    
                    ms.Connect();
    
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms,query);

                    // parameters for the "DefragAnalysis" method
                    object[] parametersArray = new object[2];

                    // If no volume matches the name, this loop never runs, and the check after it
                    // ends the run with UNKNOWN.
                    bool found = false;
                    foreach (ManagementObject disk in searcher.Get())
                    {
                        found = true;

                        // Return code 0 means the analysis succeeded; any other value is mapped to
                        // a message below and ends the run.
                        uint retval = (uint)disk.InvokeMethod("DefragAnalysis",parametersArray);

                        // check return code and take appropriate action
                        if (retval == 0)
                        {
                            ManagementBaseObject defragAnalysisResults = (ManagementBaseObject)parametersArray[1];

                            // If the analysis object comes back null, the volume is added to
                            // neither list nor to the performance data.
                            if (defragAnalysisResults != null)
                            {
                                // The flag is compared as text, so a boolean true prints as "True"
                                // and matches after lowering.
                                if (parametersArray[0].ToString().ToLower() == "true")
                                {
                                    disk_to_defrag.Add(s);
                                    disk_to_defrag_string = disk_to_defrag_string + s + ",";
                                } else {
                                    disk_string_all = disk_string_all + s + ",";
                                }

                                // Builds Nagios performance data: "c:" with 12 percent
                                // fragmentation adds "c_file_fragmentation=12% ".
                                percentage_file_fragmentation = percentage_file_fragmentation + s.Replace(":", "") + "_file_fragmentation=" + defragAnalysisResults["FilePercentFragmentation"].ToString() + "% ";

                            }
                        }
                        else
                        {
                            string results = "";

                            // Translates the known DefragAnalysis failure codes into text; values
                            // outside the listed cases fall to the default message.
                            switch (retval)
                            {
                                case 1:
                                    results = "Access Denied";
                                    break;
                                case 2:
                                    results = "Defrag Analysis is Not Supported";
                                    break;
                                case 3:
                                    results = "Volume Dirty Bit Is Set";
                                    break;
                                case 4:
                                    results = "Not Enough Free Space";
                                    break;
                                case 5:
                                    results = "Corrupt Master File Table Detected";
                                    break;
                                case 6:
                                    results = "Call Canceled";
                                    break;
                                case 7:
                                    results = "Call Cancellation Request Too Late";
                                    break;
                                case 8:
                                    results = "Defrag Engine Is Already Running";
                                    break;
                                case 9:
                                    results = "Unable To Connect To Defrag Engine";
                                    break;
                                case 10:
                                    results = "Defrag Engine Error";
                                    break;
                                case 11:
                                    results = "Unknown Error";
                                    break;
                                default:
                                    results = "Unknown Error";
                                    break;
                            }

                            Console.WriteLine("Defrag Engine has failed on disk {0}, return code is: {1} => {2}", s, retval, results);
                            Environment.Exit(3);
                        }

                    }

                    // Reached when the query returned no volume for this argument.
                    if (!found)
                    {
                        Console.WriteLine("Disk {0} was not found", s);
                        Environment.Exit(3);
                    }

                    // Pauses one second after each volume, so the run takes at least one second
                    // per disk.
                    System.Threading.Thread.Sleep(1000);
                }

                // Same list formatting as for the selected disks, except that these lists may be
                // empty, so the trailing comma is removed only when one exists.
                if (disk_to_defrag_string.Split(',').Length -1 > 1) { 
                    disk_to_defrag_string = disk_to_defrag_string.Remove(disk_to_defrag_string.LastIndexOf(","));
                    disk_to_defrag_string = disk_to_defrag_string.Insert(disk_to_defrag_string.LastIndexOf(","), " and ");
                    disk_to_defrag_string = disk_to_defrag_string.Remove(disk_to_defrag_string.LastIndexOf(","), 1);
                } else {
                    if (disk_to_defrag_string.LastIndexOf(",") != -1) { 
                        disk_to_defrag_string = disk_to_defrag_string.Remove(disk_to_defrag_string.LastIndexOf(","));
                    }
                }

                if (disk_string_all.Split(',').Length - 1 > 1) {
                    disk_string_all = disk_string_all.Remove(disk_string_all.LastIndexOf(","));
                    disk_string_all = disk_string_all.Insert(disk_string_all.LastIndexOf(","), " and ");
                    disk_string_all = disk_string_all.Remove(disk_string_all.LastIndexOf(","), 1);
                } else {
                    if (disk_string_all.LastIndexOf(",") != -1) { 
                        disk_string_all = disk_string_all.Remove(disk_string_all.LastIndexOf(","));
                    }
                }

                // Any volume needing a defrag makes the whole check CRITICAL, even if the other
                // volumes are fine.
                if (disk_to_defrag.Count > 0)
                {
                    // When several disks were requested, the full selection is named first so the
                    // reader can see which ones were fine.
                    if (disk_selected_list.Count > 1)
                    {
                        Console.WriteLine("you are checking " + disk_string + ", you have to defrag " + disk_to_defrag_string + "|" + percentage_file_fragmentation);
                    }
                    else
                    {
                        Console.WriteLine("you have to defrag " + disk_to_defrag_string + "|" + percentage_file_fragmentation);
                    }
                    Environment.Exit(2);
                }
                else
                {
                    // Text before "|" is the status line; the fragmentation figures after it are
                    // read by Nagios as performance data.
                    Console.WriteLine("you don't have to defrag " + disk_string_all + "|" + percentage_file_fragmentation);
                    Environment.Exit(0);
                }

                Console.WriteLine("Unknown Error");
                Environment.Exit(3);
            }
            catch (Exception exception) 
            {
                // Any exception, such as a WMI connection or query failure, is reported with its
                // message and the run ends UNKNOWN.
                Console.WriteLine("An exception has occurred: {0}", exception.Message);
                Environment.Exit(3);
            }
		}

        /// <summary>
        /// Prints the usage text with examples; callers exit with UNKNOWN right after it.
        /// </summary>
        static void Manual()
        {
            string tips = "Author: Jane Sample" + "\n\n";
            tips = tips + "Website: http://www.plugin-author.example/" + "\n\n";
            tips = tips + "Usage:" + "\n\n";
            tips = tips + "check_defrag.exe <disk 1> [disk 2] [disk n]" + "\n";
            tips = tips + "" + "\n";
            tips = tips + "Examples:" + "\n";
            tips = tips + "" + "\n";
            tips = tips + "check_defrag.exe c:" + "\n\n";
            tips = tips + "check_defrag.exe c: d:" + "\n\n";
            Console.WriteLine(tips);
        }

    }

}
