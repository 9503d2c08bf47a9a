/*
 * Finds the processes that hold or load a given file, adds each one's chain of parent processes,
 * and reports them. GetalllockedFiles runs handle.exe and reads process ids out of its text
 * output. getFileProcesses instead scans every running process, matching by a name list, by a
 * loaded module path, and by a WMI Description pattern. Both methods fill the static
 * myProcessArray and return that same object, and IsExist keeps pids in it unique.
 * GetProcesstoStop runs a path-only scan and joins the owning service names and executable names
 * into one semicolon-separated string.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace UnlockProcess64
{
    class GetLocedkProcess
    {
        /// <summary>
        /// Scratch slot for the process being examined. Each loop overwrites it, so after a call it
        /// holds whichever process was looked at last.
        /// </summary>
        private static Process myProcess    = null;
        /// <summary>
        /// The result list shared by every call. Callers get this object itself, so a later call
        /// that clears it or appends to it changes a list they already hold.
        /// </summary>
        private static ArrayList myProcessArray = new ArrayList();

        /// <summary>
        /// Returns null if any step other than a single pid lookup throws. Otherwise returns the
        /// shared list with the matched processes and their ancestors, each pid once.
        /// </summary>
        public static ArrayList GetalllockedFiles(string filename)  
        {
            try
            {                
                Process process = new Process();
                process.StartInfo.FileName = @"handle.exe";
                // The file name is wrapped in quotes so a path with spaces reaches the tool as one
                // argument.
                process.StartInfo.Arguments = "-accepteula \"" + filename + "\"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Output is read before waiting for the tool to exit, so a full pipe buffer
                // cannot stop it.
                string strOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                // The list is cleared only after the tool has run. If starting or reading the tool
                // fails, the old contents stay in place and null is returned.
                myProcessArray.Clear();
                // The lookbehind needs "pid:" plus whitespace before the digits, and the lookahead
                // needs whitespace after them. An output line containing "pid: 1234 type" yields
                // "1234", which int.Parse turns into the process id.
                string regex_pattern = @"(?<=\s+pid:\s+)\b(\d+)\b(?=\s+)";
                foreach (Match match in Regex.Matches(strOutput, regex_pattern))
                {
                    // The process may have exited since handle.exe listed it. GetProcessById then
                    // throws, and that process is skipped.
                    try
                    {
                        myProcess = Process.GetProcessById(int.Parse(match.Value));
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    if (!IsExist(myProcess))
                    {
                      myProcessArray.Add(myProcess);
                      Console.WriteLine(@"Process Name {0} (Pid={1}) ", myProcess.ProcessName, myProcess.Id);
                      // Climbs the parent chain until a lookup returns null or the parent is
                      // services, explorer, svchost or system, compared in lower case. For
                      // example, app (500) started by cmd (400) started by explorer adds 500 and
                      // then 400, and stops at explorer.
                      for (Process pp = GetParentProcess(myProcess.Id.ToString());
                           pp != null && pp.ProcessName.ToLower() != "services" &&
                                               pp.ProcessName.ToLower() != "explorer" &&
                                               pp.ProcessName.ToLower() != "svchost" &&
                                               pp.ProcessName.ToLower() != "system"; pp = GetParentProcess(pp.Id.ToString()))
                      {
                          if (!IsExist(pp))
                          {
                              myProcessArray.Add(pp);
                              Console.WriteLine(@"parrent Process Name {0} (Pid={1}) ", pp.ProcessName, pp.Id);
                          }
                      }
                    }
                }
            }
            catch (Exception ex)
            {
                // Write adds no newline, so this message runs into the next console output.
                Console.Write("GetalllockedFiles Exception {0}", ex.Message);
                return null;
            }
            return myProcessArray;
        }

        /// <summary>
        /// Example: matches A (service Svc1), B (no service) and C (also Svc1) give
        /// "Svc1;A.exe;B.exe;C.exe". Services come first, each at most once, and executables follow
        /// in scan order, duplicates included.
        /// </summary>
        public static string  GetProcesstoStop(string strFile)
        {
            // Passes no name list and an empty description, and clears the shared list. Only
            // module-path matching applies, so an empty strFile yields an empty string.
            ArrayList ProcArr = getFileProcesses(strFile, null, "" , false );
            string svc  = string.Empty;
            string proc = string.Empty;
            string Service = "";
            string Prcoess = "" ;
            foreach (Process item in ProcArr)
            {
                string ItemSvc = GetServiceNameById(item.Id.ToString());
                // Rejects ItemSvc when it already appears in svc as the whole string, as the first
                // token, as the last token or as a middle token. Comparing whole tokens keeps a
                // short name from being treated as a duplicate just because it is a substring of a
                // longer one.
                if (ItemSvc.Length > 0 && !svc.EndsWith(";" + ItemSvc) && !svc.StartsWith(ItemSvc + ";") && svc != ItemSvc && !svc.Contains(";" + ItemSvc + ";"))
                {
                    // Service starts empty and becomes ";" after the first name, so the result has
                    // no leading separator. Prcoess works the same way for the executable list.
                    svc = svc + Service + ItemSvc;
                    Service = ";";
                }
                proc = proc + Prcoess + item.ProcessName + ".exe";
                Prcoess = ";";
            }
            // The two parts are joined with ";" only when both are non-empty, so neither a leading
            // nor a trailing separator appears.
            if ( proc.Length > 0 && svc.Length > 0 )
            {
                return svc + ";" + proc;   
            }
            else
            {
                return svc + proc;
            }
        }


        /// <summary>
        /// Runs three matching passes into the shared list: by executable name from
        /// ProcessToKillList, by loaded-module path containing strFile, and by WQL LIKE on
        /// Description. Every hit also adds its parent chain. With appendtolist true, the results
        /// are added after whatever an earlier call left in the list.
        /// </summary>
        public static ArrayList getFileProcesses(string strFile, string[] ProcessToKillList, string Description , bool appendtolist = false  )
        {
            int i;
            if (!appendtolist)
            {
                myProcessArray.Clear();
            }
            Process[] AllProcesses = Process.GetProcesses();
            bool found;
            i = 0;

            // GetUpperBound(0) is -1 for an empty array, so the loop body runs once for each index
            // from 0 through the last one.
            while (!(i > AllProcesses.GetUpperBound(0)))
            {
                myProcess = AllProcesses[i];
                found = false;
                if (ProcessToKillList != null)
                {
                    foreach (string ProcInList in ProcessToKillList)
                    {
                        if (ProcInList.Trim().Length == 0 )
                        {
                            continue;
                        }
                        // Both sides lose their extension and are lower-cased, so the list entry
                        // "Notepad.EXE" matches the process name "notepad".
                        if (System.IO.Path.GetFileNameWithoutExtension(ProcInList.Trim()).ToLower() ==
                             System.IO.Path.GetFileNameWithoutExtension(myProcess.ProcessName).ToLower())
                        {
                            if ( !IsExist(myProcess))
                            {
                                myProcessArray.Add(myProcess);
                                for (Process pp = GetParentProcess(myProcess.Id.ToString());
                                     pp != null && pp.ProcessName.ToLower() != "services" &&
                                                        pp.ProcessName.ToLower() != "explorer" &&
                                                        pp.ProcessName.ToLower() != "svchost" &&
                                                        pp.ProcessName.ToLower() != "system"; pp = GetParentProcess(pp.Id.ToString()))
                                {
                                    if (!IsExist(pp))
                                    {
                                        myProcessArray.Add(pp);
                                    }
                                }
                            }
                            // A process matched by name skips the module pass, and no further list
                            // entries are checked for it.
                            found = true;
                            break;
                        }
                    }    
                }
                // An empty strFile turns off module matching. Reading Modules can throw for
                // processes whose modules cannot be listed, and the empty catch below skips those
                // processes.
                if (!found && myProcess.Threads.Count > 0 && strFile.Length > 0)
                {
                    try
                    {
                        ProcessModuleCollection Mods = myProcess.Modules;
                        int j = 0;
                        while (!(j > Mods.Count - 1))
                        {
                            // This is a case-insensitive substring test on the full module path. A
                            // folder path such as C:\App therefore matches any module loaded from
                            // beneath it.
                            if (Mods[j].FileName.ToLower().Contains(strFile.ToLower()))
                            {
                                if (!IsExist(myProcess))
                                {

                                    myProcessArray.Add(myProcess);
                                    for (Process pp = GetParentProcess(myProcess.Id.ToString());
                                        pp != null && pp.ProcessName.ToLower() != "services" &&
                                                            pp.ProcessName.ToLower() != "explorer" &&
                                                            pp.ProcessName.ToLower() != "svchost" &&
                                                            pp.ProcessName.ToLower() != "system"; pp = GetParentProcess(pp.Id.ToString()))
                                    {
                                        if (!IsExist(pp))
                                        {
                                            myProcessArray.Add(pp);
                                        }
                                    }
                                }
                                // One matching module is enough, so the module loop ends here for
                                // this process.
                                break;
                            }
                            j++;
                        }
                    }
                    catch (Exception )
                    {
                    }

                }
                i++;
            }
            // Description is a WQL LIKE pattern, so % can match several processes. Processes
            // already in the list are only reported and are not added again.
            if (Description.Length > 0)
            {
                
                ArrayList Procs = GetProcessByDescription(Description);
                Console.WriteLine("found {0} process by description {1})",Procs.Count,Description);
                foreach (Process item in Procs)
                {
                    Console.WriteLine("looking at process {0} (Pid {1})", item.ProcessName, item.Id);
                    if (!IsExist(item))
                    {
                        myProcessArray.Add(item);
                        Console.WriteLine("process {0} added to the list", item.ProcessName);
                        for (Process pp = GetParentProcess(item.Id.ToString());
                                     pp != null && pp.ProcessName.ToLower() != "services" &&
                                                        pp.ProcessName.ToLower() != "explorer" &&
                                                        pp.ProcessName.ToLower() != "svchost" &&
                                                        pp.ProcessName.ToLower() != "system"; pp = GetParentProcess(pp.Id.ToString()))
                        {
                            if (!IsExist(pp))
                            {
                                myProcessArray.Add(pp);
                            }
                        }                      
                    }
                    else
                    {
                        Console.WriteLine("process {0} already exist in the list", item.ProcessName);
                    }
                }
            }

            return myProcessArray;
        }

        /// <summary>
        /// Linear search that compares pids only. Two Process objects for the same pid count as the
        /// same entry.
        /// </summary>
        private static bool IsExist( Process p)
        {
            foreach (Process item in myProcessArray)
            {
                if (item.Id == p.Id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first service hosted in that pid, or "" when there is none or the query
        /// fails. A process that hosts several services yields only one of their names.
        /// </summary>
        public static string GetServiceNameById(string processId)
        {
            try
            {
                string objQuery = @"SELECT * FROM Win32_Service where ProcessId = " + processId;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(objQuery);
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    return queryObj["Name"].ToString();
                }
                return "";
            }
            catch (Exception ex)
            {
                Console.Write("GetServiceNameById Exception {0}", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns null when WMI has no row for the pid, or when the parent pid no longer maps to a
        /// live process. In that case GetProcessById throws, and the catch returns null, which ends
        /// the callers' parent-chain loops.
        /// </summary>
        public static Process GetParentProcess(string processId)
        {
            try
            {
                string objQuery = @"SELECT * FROM Win32_Process where ProcessId = " + processId;
                Console.WriteLine(string.Format("GetParentProcess ProcId: {0}", processId));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(objQuery);
                // Get() runs the query once here, for logging, and again in the foreach.
                Console.WriteLine(string.Format("searcher count: {0}",searcher.Get().Count));
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string parentProcessId = queryObj["ParentProcessId"].ToString();
                    Process Result = Process.GetProcessById(int.Parse(parentProcessId));
                    Console.WriteLine(string.Format("queryObj. {0}", queryObj.ToString()));
                    return Result;
                }
            }
            catch (Exception ex)
            {
                Console.Write("GetParentProcess Exception {0}", ex.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns live processes whose Description matches the WQL LIKE pattern. One process that
        /// fails to resolve is skipped without dropping the rest. If the query itself fails, the
        /// processes found so far are returned.
        /// </summary>
        public static ArrayList GetProcessByDescription(string description)
        {
            ArrayList ProcessList = new ArrayList();
            try
            {
                // Doubles backslashes and escapes double quotes so the pattern stays one WQL
                // string literal. LIKE wildcards such as % are kept, so the value A\B is sent as
                // "A\\B".
                string objQuery = @"SELECT * FROM Win32_Process where Description like """ + description.Replace(@"\", @"\\").Replace(@"""", @"\""") + @"""" ;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(objQuery);
                Console.WriteLine("GetProcessByDescription found {0} process ", searcher.Get().Count );
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        string ProcessId = queryObj["ProcessId"].ToString();
                        Process Result = Process.GetProcessById(int.Parse(ProcessId));
                        Console.WriteLine("GetProcessByDescription adding {0} Pid {1}", Result.ProcessName, Result.Id);
                        ProcessList.Add(Result);
                    }
                    catch (Exception ex)
                    {
                        Console.Write("GetProcessByDescription foreach Exception {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("GetProcessByDescription Exception {0}", ex.Message);
                return ProcessList;
            }

            return ProcessList;
        }
    }
}
