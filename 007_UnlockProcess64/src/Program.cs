/*
 * Command-line tool that frees a file or folder: it records service startup modes, disables
 * services and scheduled tasks, and ends the processes using the target. A run without /enable
 * snapshots every service into the static Services table, disables the named tasks, and gathers
 * processes with GetLocedkProcess.getFileProcesses. It then stops and disables their services and
 * the ones named in /services, kills the gathered processes, and writes the table to the status
 * XML. StopService disables a service before stopping it, and that marks its row Changed. A later
 * /enable run reads the XML, restores the startup type of each Changed row, re-enables the tasks
 * and renames the file to .prev.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace UnlockProcess64
{
    class Program
    {
        /// <summary>
        /// Shared service snapshot. ReadServiceStartup fills it, DisableService sets Changed on
        /// rows, SaveStartupStatus writes it out, and EnableServices reads it back. Rows hold Name,
        /// DispalyName, StartupType (the WMI StartMode text), DelayStart and Changed.
        /// </summary>
        static ServiceStatus.ServiceStatDataTable  Services = new ServiceStatus.ServiceStatDataTable();
        static void Main(string[] args)
        {
            bool dry = false ; 
            string path = string.Empty;
            string logfilename = string.Empty;
            string[] ProcessList = null;
            string processs = string.Empty;
            string description = string.Empty;
            string ServiceStatusFileName = "ServiceStatus.xml";
            string TasksName = string.Empty;
            string[] ServiceList = null;
            bool Enable = false;
            bool starttheservice = false;
            char[] delimiterChars = { ';', ',' };
            StreamWriter logfile = null;
            try
            {            
                if ( (args.Length == 0 ) || args[0] == "/?"  || args[0] == "/h" || args[0]== "/help")
                {
                    Console.WriteLine("Usage /path <folder path> /log [Log file name] /process [coma sep process list] /dry /enable");
                    Console.WriteLine("/dry = dry run. /enable to enable services that disabled before.");
                    Console.WriteLine("/servicepath = path to last service status XML file.");
                    return;                    
                }
                for (int i = 0; i < args.Length; i++)
                {
                    Console.WriteLine("arg[{0}] = {1}", i, args[i]);
                }
                Thread.Sleep(10);

                // Switches are matched by prefix, ignoring case. Switches that take a value
                // consume the next argument by advancing i. If such a switch is the last argument,
                // args[i] throws. The outer catch then saves status and exits with -1.
                for (int i = 0; i < args.Length; i++ )
                {
                    if (args[i].ToLower().StartsWith("/path"))
                    {
                        i++;
                        path = args[i];
                    }
                    if (args[i].ToLower().StartsWith("/enable"))
                    {
                        Enable = true;
                    }
                    if (args[i].ToLower().StartsWith("/start"))
                    {
                        starttheservice = true;
                    }
                    if (args[i].ToLower().StartsWith("/log"))
                    {
                        i++;
                        logfilename = args[i];
                    }
                    if (args[i].ToLower().StartsWith("/process"))
                    {
                         i++;
                         processs = args[i];
                         // Empty pieces, for example from "a;;b", are kept here. getFileProcesses
                         // skips blank entries.
                         ProcessList = args[i].Split(delimiterChars);
                    }
                    if (args[i].ToLower().StartsWith("/desc")) 
                    {
                        i++;
                        description = args[i];
                    }
                    if (args[i].ToLower().StartsWith("/taskschd"))
                    {
                        i++;
                        TasksName = args[i];
                    }
                    // /services is tested before /service. Once it has consumed its value, i
                    // points at that value, so the /service test below looks at the list and not
                    // at the switch.
                    if (args[i].ToLower().StartsWith("/services"))
                    {
                        i++;
                        ServiceList = args[i].Split(delimiterChars);
                    }
                    if (args[i].ToLower().StartsWith("/service"))
                    {
                        i++;
                        ServiceStatusFileName = args[i];
                    }
                    if (args[i].ToLower().StartsWith("/dry"))
                    {
                        dry = true;
                    }
                }
                Console.WriteLine("Params received path ={0} , logfilename = {1} , process = {2} , dry = {3} ServiceStatusFileName {4}",
                            path, logfilename, processs, dry.ToString(), ServiceStatusFileName);

                // An empty name is not rooted, so it becomes the base directory itself and the
                // length test below passes. Opening a StreamWriter on a directory throws, and the
                // catch leaves output on the console.
                if ( !Path.IsPathRooted(logfilename))
                {
                    logfilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logfilename);
                    Console.WriteLine("Logfilename is relative, setting Logfilename to {0}", logfilename);
                }// relative

                if (logfilename.Length > 0)
                {
                    try
                    {
                        if (File.Exists(logfilename))
                        {
                            File.Delete(logfilename);
                        }
                        logfile = new StreamWriter(logfilename);

                        // From here on, every Console write, including those in GetLocedkProcess,
                        // goes to the file. That is why the flushes and the Close before each exit
                        // matter.
                        Console.SetOut(logfile);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("fail to open log file {0} exception {1}", logfilename, ex.Message);
                    }
                }

                Console.WriteLine("Params received path ={0} , logfilename = {1} , process = {2} , dry = {3} ServiceStatusFileName {4}",
                            path, logfilename, processs, dry.ToString(), ServiceStatusFileName);
                
                Console.WriteLine("Process is runnig in {0} mode", (IntPtr.Size == 8) ? "64bit" : "32Bit") ;


                // The status file defaults to the executable's folder. With no /service switch
                // it is ServiceStatus.xml there.
                if ( !Path.IsPathRooted(ServiceStatusFileName))
                {
                    ServiceStatusFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServiceStatusFileName);
                    Console.WriteLine("ServiceStatusFileName is relative, setting ServiceStatusFileName to {0}", ServiceStatusFileName);
                }// relative
      
                // The restore path never collects or kills processes. It restores services, moves
                // the status file aside, re-enables tasks, and exits with code 0.
                if (Enable)
                {
                    if (File.Exists(ServiceStatusFileName))
                    {
                        EnableServices(ServiceStatusFileName, starttheservice);
                        if (File.Exists(ServiceStatusFileName + ".prev"))
                        {
                            // File.Move throws if the destination exists, so an older .prev is
                            // deleted first.
                            File.Delete(ServiceStatusFileName + ".prev");
                        }
                        Console.WriteLine("moving file {0} to {1}", ServiceStatusFileName, ServiceStatusFileName + ".prev");
                        File.Move(ServiceStatusFileName, ServiceStatusFileName + ".prev");
                    }
                    else
                    {
                        Console.WriteLine("can't enable services because the service status file doesn't exist {0} ", ServiceStatusFileName);
                    }
                    if (TasksName.Length > 0)
                    {
                        Console.WriteLine("Enabaling Task scheduer task {0} ", TasksName);
                        ChangeTaskInTaskScheduller(TasksName, "enable");
                    }
                    if (logfile != null)
                    {
                        logfile.Flush();
                        logfile.Close();
                    }
                    Environment.Exit(0);
                }

                // "%" matches every display name. ReadServiceStartup also deletes the existing
                // status file after merging its Changed rows, and SaveStartupStatus writes it
                // again at the end of the run.
                ReadServiceStartup("%", ServiceStatusFileName );

                

                Console.WriteLine("*****************************");
                Console.WriteLine("*****************************");


                if  (TasksName.Length > 0)
                {
                    Console.WriteLine("disabling Task scheduer task {0} ", TasksName);
                    ChangeTaskInTaskScheduller(TasksName, "disable");

                }

                // Path defaults to "", which turns off module matching, so only /process and /desc
                // select processes in that case. This is the first fill of the list in this run,
                // so appending starts from an empty list.
                ArrayList pArry = GetLocedkProcess.getFileProcesses( path,ProcessList, description, true );
                Console.WriteLine("*****************************");
                Console.WriteLine("found {0} items", pArry.Count );
                Console.WriteLine("*****************************");
                if (logfile != null)
                    logfile.Flush();
                foreach (Process item in pArry)
                {
                    Process Parent = null ;
                    Parent = GetLocedkProcess.GetParentProcess(item.Id.ToString());
                    Console.WriteLine("Process is {0} PID: {1} Service Name {2} parent {3} ParentID {4} ", item.ProcessName , item.Id, GetLocedkProcess.GetServiceNameById(item.Id.ToString()),
                        ((Parent != null) ? Parent.ProcessName : "No parrent"), (Parent != null) ? Parent.Id.ToString() : "No parrent");
                }
                if (logfile != null)
                    logfile.Flush();

                // Stops the service behind each collected process. A process whose name contains
                // taskeng is mapped to the Schedule service, and it is not killed when that stop
                // fails. In dry mode errorcode stays 0, so nothing is stopped or killed.
                foreach (Process item in pArry)
                {
                    string ItemSvc = GetLocedkProcess.GetServiceNameById(item.Id.ToString());
                    if (item.ProcessName.ToLower().Contains("taskeng"))
                    {
                        ItemSvc = "Schedule";
                    }
                    if (ItemSvc.Length > 0)
                    {
                        Console.WriteLine("Stoping Service {0}", ItemSvc);
                        int errorcode = 0;
                        if (!dry)
                        {
                            // StopService returns non-zero only when stopping threw. A missing
                            // service or one that is not running returns 0 and does not lead to a
                            // kill.
                            errorcode = StopService(ItemSvc);
                        }
                        if (errorcode != 0)
                        {
                            if (item.ProcessName.ToLower().Contains("taskeng"))
                            {
                                Console.WriteLine("fail to stop service ({0}) avoid killing",ItemSvc);
                            }
                            else
                            {
                                Console.WriteLine("fail to stop service ({0}) try killing", ItemSvc);
                                if (!dry)
                                {
                                    KillProcess(item);
                                }
                            }
                        }
                    }

                }
                // Services named in /services go through StopService. Only on failure does
                // KillService end their host process.
                if (ServiceList != null)
                {
                    foreach (string item in ServiceList)
                    {
                        if (item.Length > 0)
                        {
                            Console.WriteLine("Stoping Service {0}", item);
                            int errorcode = 0;
                            if (!dry)
                            {
                                errorcode = StopService(item);
                            }
                            if (errorcode != 0)
                            {
                                Console.WriteLine("fail to stop service ({0}) try killing", item);
                                if (!dry)
                                {
                                    KillService(item);
                                }
                            }
                        }
                    }
                }

                

                // Every collected process is killed whether or not its service stopped.
                // KillProcess skips svchost and ignores processes that have already exited.
                foreach (Process item in pArry )
                {
                    Console.WriteLine("killing process {0}", item.ProcessName);
                    if (!dry)
                    {
                        KillProcess(item);
                    }

                }
                SaveStartupStatus(ServiceStatusFileName);
                if (logfile != null) logfile.Flush();
                if (logfile != null) logfile.Close();
            }
            catch (Exception ex)
            {
                // Saving here as well keeps the Changed flags set before the failure, so a later
                // /enable run can still restore those services.
                SaveStartupStatus(ServiceStatusFileName);
                Console.WriteLine("Exception: {0} : iner Exception {1}", ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty);
                if (logfile != null) logfile.Flush();
                if (logfile != null) logfile.Close();
                Environment.Exit(-1);
            }
            Environment.Exit(0);
        }


        /// <summary>
        /// Looks up the service's host pid through WMI. The name is escaped for a single-quoted WQL
        /// literal, so O'Name is sent as O\'Name. If no service has that name, the name is used as
        /// an executable name instead, and the processes with that name, minus its extension, are
        /// killed.
        /// </summary>
        static void KillService(string serviceName)
        {
            try
            {

                Console.WriteLine("start kilink process {0}: ", serviceName);
                ManagementObjectSearcher search = new ManagementObjectSearcher(string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", serviceName.Replace(@"\", @"\\").Replace("'", @"\'")));
                if (search.Get().Count > 0 )
                {
                    foreach (ManagementObject obj in search.Get())
                    {

                        // WMI reports ProcessId as uint32, so it is unboxed as uint before the int
                        // conversion.
                        uint processId = (uint)obj["ProcessId"];

                        Process process = null;
                        try
                        {
                            process = Process.GetProcessById((int)processId);
                        }
                        catch (ArgumentException ) { }
                        try
                        {
                            // A svchost process is skipped because it can host other services
                            // besides this one.
                            if (process != null && process.ProcessName.ToLower() == "svchost")
                            {
                                Console.WriteLine(" process is {0} skipping ...", process.ProcessName);
                                continue;
                            }


                            // A service that is not running reports ProcessId 0. The Id > 0 test
                            // keeps that pid from being killed.
                            if (process != null && process.Id > 0)
                            {
                                Console.WriteLine(" process {0} found for service{1}: ", process.ProcessName, serviceName);
                                process.Kill();
                            }
                        }
                        catch (Win32Exception ) { }
                        catch (InvalidOperationException ) { }

                    }
                }
                else
                {
                    Process[] processes = null;

                    try
                    {
                        // "foo.exe" becomes "foo", which is the form GetProcessesByName compares
                        // against.
                        processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(serviceName));
                    }
                    catch (ArgumentException ) { }
                    foreach (Process process in processes)
                    {
                        if (process.ProcessName.ToLower() == "svchost")
                        {
                            Console.WriteLine(" process is {0} skipping ...", process.ProcessName);
                            continue;
                        }
                        try
                        {
                            Console.WriteLine(" process {0} found {1}: ", process.ProcessName, serviceName);
                            process.Kill();
                        }
                        catch (Win32Exception ) { }
                        catch (InvalidOperationException ) { }
                        catch (Exception ex)
                        {
                            Console.WriteLine("KillService Exception {0} {1} ", serviceName, ex.Message);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(" KillService Exception {0} {1} ", serviceName, ex.Message);
            }
        }

        /// <summary>
        /// Kill errors are swallowed: Win32Exception, for example when access is denied, and
        /// InvalidOperationException when the process has already exited. Any other exception is
        /// only logged.
        /// </summary>
        static void KillProcess(Process process)
        {
            if (process == null) return;
            try
            {
                Console.WriteLine(string.Format("start kilink process {0} Pid: {1} ", process.ProcessName, process.Id.ToString()));
                if (process.ProcessName.ToLower() == "svchost") 
                { 
                    Console.WriteLine(" process is {0} skipping ...", process.ProcessName);
                    return;
                }
                try
                {
                    if (process != null && process.Id > 0)
                    {
                        Console.WriteLine(" process {0} found ", process.ProcessName);
                        process.Kill();
                    }
                }
                catch (Win32Exception ) { }
                catch (InvalidOperationException ) { }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" KillProcess Exception {0} {1} ", process.ProcessName, ex.Message);
            }
        }

        /// <summary>
        /// Compares against ServiceName, the key name and not the display name, ignoring case.
        /// Returns null when there is no match or when listing services fails.
        /// </summary>
        static ServiceController GetServiceByName(string serviceName)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (string.Compare(service.ServiceName, serviceName, StringComparison.InvariantCultureIgnoreCase) == 0) return service;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" GetServiceByName Exception {0} ", ex.Message);
            }
            return null;
        }

        static bool IsService(string serviceName)
        {
            try
            {
                ServiceController service = GetServiceByName(serviceName);
                if (service == null)
                {
                    Console.WriteLine("service {0} not found!",serviceName);
                    return false;
                }
                return true;

            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("IsService Exception {0} ", ex.Message));  
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the service is missing, is not running, or accepted the stop request, and
        /// -1 when Stop or anything else throws. Stop sends the request without waiting for the
        /// service to reach Stopped.
        /// </summary>
        static int StopService(string serviceName)
        {
            try
            {
                int Status = 0;
                
                Console.WriteLine("Going to stop servie {0}",serviceName);
                ServiceController service = GetServiceByName(serviceName);
                if ( service == null)
                {
                    Console.WriteLine("service {0} not found!",serviceName);
                    return Status;
                }
                // The service is disabled before it is stopped, so its row is marked Changed even
                // if the stop then fails. Only services that have a row in the snapshot are
                // changed.
                DisableService(serviceName);

                
                Console.WriteLine(string.Format("service {0} is found. Current status is :{1}", serviceName, service.Status.ToString()));  

                if ( service.Status == ServiceControllerStatus.Running )
                {
                    try
                    {
                        service.Stop();
                        Console.WriteLine("service {0} is stopped",serviceName);
                    }
                    catch(Exception ex)
                    {
                        Status = -1;
                        Console.WriteLine("Failed to stop service {0}: ",ex.ToString());
                    }
                }
                return Status;
            }
            catch (Exception ex)
            {
               
                Console.WriteLine(string.Format(" StopService Exception {0} ", ex.Message));
                return -1;
            }
        }

        /// <summary>
        /// Reads the XML only when the table is empty, which is the case in the /enable path
        /// because no snapshot was taken in that run. Each Changed row's saved mode is turned into
        /// an sc.exe start value, and the service is started when /start was given or its name
        /// contains "schedule".
        /// </summary>
        static bool EnableServices(string ServiceStatusFileName , bool StartService )
        {
            try
            {
                Console.WriteLine("Going to enable servies");

                string startType = string.Empty;
                if (Services == null)
                {
                    Services = new ServiceStatus.ServiceStatDataTable();
                }
                
                if (Services.Count == 0)
                {
                    Services.ReadXml(ServiceStatusFileName);
                }
                foreach (ServiceStatus.ServiceStatRow item in Services)
                {
                    if (!item.Changed)
                    {
                        continue;
                    }
                    // Saved "Auto" with DelayStart becomes delayed-auto and "Manual" becomes
                    // demand. Any other mode is just lower-cased, so "Disabled" becomes
                    // "disabled".
                    if (item.StartupType.ToLower() == "auto" && item.DelayStart)
                    {
                        startType = "delayed-auto";
                    }
                    else if (item.StartupType.ToLower() == "manual")
                    {
                        startType = "demand";
                    }
                    else
                    {
                        startType = item.StartupType.ToLower();
                    }

                    // sc.exe requires the space after "start=". Quotes are removed from the name
                    // so it cannot close the quoted argument early.
                    string arg = string.Format("config \"{0}\" start= {1}", item.Name.Replace("\"", ""), startType);
                    Console.WriteLine("runnig commad  sc.exe with params: '{0}' ", arg);
                    ProcessStartInfo psi = new ProcessStartInfo(@"sc.exe", arg);

                    Process p = Process.Start(psi);
                    p.WaitForExit();
                    // The success message is printed whatever the exit code is. The code itself is
                    // logged at the end of the line.
                    Console.WriteLine("Service:{0} was enabled successfully {1} ", item.Name, p.ExitCode);
                    if (StartService || item.Name.ToLower().Contains("schedule"))
                    {
                        arg = string.Format("start \"{0}\" ", item.Name.Replace("\"", ""));
                        Console.WriteLine("runnig commad  sc.exe with params: '{0}' ", arg);
                        psi = new ProcessStartInfo(@"sc.exe", arg);

                        p = Process.Start(psi);
                        p.WaitForExit();
                        Console.WriteLine("Service:{0} was started successfully {1} ", item.Name, p.ExitCode);

                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(" enable Services Exception {0} ", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disables every row whose Name matches, ignoring case, and marks it Changed. It returns
        /// true even when no row matched. If Services were null, the foreach would throw and the
        /// catch would return false.
        /// </summary>
        static bool DisableService(string ServiceName)
        {
            try
            {
                Console.WriteLine("Going to Disable servie {0}", ServiceName);

                string startType = string.Empty;
                if (Services == null)
                {
                    Console.WriteLine("Service is null");
                }

                foreach (ServiceStatus.ServiceStatRow item in Services)
                {
                    if (item.IsNameNull())
                    {
                        Console.WriteLine("name null for  {0}", item.IsDispalyNameNull() ? "UNK" : item.DispalyName);
                        continue;
                    }
                    if (item.Name.ToLower() != ServiceName.ToLower())
                    {
                        continue;
                    }
                    startType = "disabled";
                    string arg = string.Format("config \"{0}\" start= {1}", item.Name, startType);
                    Console.WriteLine("runnig commad  sc.exe with params: '{0}' ", arg);
                    ProcessStartInfo psi = new ProcessStartInfo(@"sc.exe", arg);
                    Process p = Process.Start(psi);
                    p.WaitForExit();
                    Console.WriteLine("Service:{0} was disabled successfully {1} ", item.Name, p.ExitCode);
                    item.Changed = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format(" Disable Service Exception {0} ", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Action must be "disable" or "enable", ignoring case. Names are split on ; or , with
        /// empty entries dropped and quotes stripped. A task that fails is logged and the rest are
        /// still processed.
        /// </summary>
        static bool ChangeTaskInTaskScheduller(string TasksName, string Action)
        {
            try
            { 
                Console.WriteLine("Going to {1} tasks {0}", TasksName,Action);
                string process;
                if (Action.ToLower() == "disable")
                {
                    process = "/Change /DISABLE /TN ";
                }
                else if (Action.ToLower() == "enable")
                {
                    process = "/Change /ENABLE /TN ";
                }
                else
                {          
                    Console.WriteLine("ChangeTaskInTaskScheduller: incorect action {0}",Action);
                    return false;
                }            
                char[] delimiterChars = { ';', ',' };
                string[] tasks = TasksName.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries );
                foreach (string item in tasks)
                {
                    try
                    {
                        string taskName = item.Replace("\"", "");
                        Console.WriteLine("runnig commad  schtasks.exe with params: '{0}' ", process + "\"" + taskName + "\"");
                        ProcessStartInfo psi = new ProcessStartInfo(@"schtasks.exe", process + "\"" + taskName + "\"");

                        Process p = Process.Start(psi);
                        p.WaitForExit();
                        Console.WriteLine("task:{0} was compleated successfully {1} ", item, p.ExitCode);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format(" ChangeTaskInTaskScheduller Exception for {1} error: {0} ", ex.Message, item));
                    }
                }
            }
            catch (Exception ex)
            {
               Console.WriteLine(string.Format(" ChangeTaskInTaskScheduller Exception {0} ", ex.Message));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the previous status file into a separate table and deletes it, then adds one row
        /// per matching service to Services with Changed false. Each Changed row from the old file
        /// then overwrites the live row with the same display name. A service disabled by an
        /// unrestored earlier run therefore keeps its original mode: saved Auto overrides the live
        /// Disabled, and /enable restores Auto. The return value is always empty.
        /// </summary>
        public static string ReadServiceStartup(string serviceName, string Filename )
        {
            ServiceStatus.ServiceStatDataTable StatusService = new ServiceStatus.ServiceStatDataTable();

            if (Filename.Length > 0)
            {
                if (File.Exists(Filename))
                {
                    StatusService.ReadXml(Filename);
                    File.Delete(Filename);
                }
            }
            string qry = "Select * from Win32_Service where DisplayName like'" + serviceName.Replace(@"\", @"\\").Replace("'", @"\'") + "'";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(qry);
            ManagementObjectCollection collection = searcher.Get();
            Microsoft.Win32.RegistryKey subKey = null;
            bool delyedStartup = false;
            foreach (var o in collection)
            {
                try
                {
                    // A missing key, a missing DelayedAutostart value, a value other than 1, or
                    // any exception all count as not delayed. The flag is reset for every service.
                    subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SYSTEM\CurrentControlSet\Services\{0}", o["Name"].ToString()), true);
                    if (subKey != null)
                    {
                        object o1 = subKey.GetValue("DelayedAutostart");
                        if (o1 != null)
                        {
                            if (o1.ToString() == "1")
                            {
                                delyedStartup = true;
                            }
                            else
                            {
                                delyedStartup = false;
                            }
                        }
                        else
                        {
                            delyedStartup = false;
                        }
                        subKey.Close();
                    }
                    else
                    {
                        delyedStartup = false;
                    }
                }
                catch (Exception )
                {
                    delyedStartup = false;
                }
                // Arguments are, in order: Name, DisplayName, StartMode, the delayed flag, and
                // Changed = false.
                Services.AddServiceStatRow(o["Name"].ToString(), o["DisplayName"].ToString(), o["StartMode"].ToString(), delyedStartup,false);
                Console.WriteLine(" Display Name {0} Statup Status {1} Delayed Start = {2}", o["Name"].ToString(), o["StartMode"].ToString(), delyedStartup ? "True" : "False");
            }

            foreach (ServiceStatus.ServiceStatRow item in StatusService)
            {
                if (item.Changed)
                {
                    foreach (ServiceStatus.ServiceStatRow citem in Services)
                    {
                        if (citem.DispalyName == item.DispalyName)
                        {
                            citem.Changed = true;
                            citem.StartupType = item.StartupType;
                            citem.DelayStart = item.DelayStart;
                        }
                    }
                }
            }

            return string.Empty;
        }

        public static bool SaveStartupStatus(string Filename)
        {
            try
            {
                // Nothing is written when the table is empty, so an earlier file that
                // ReadServiceStartup already deleted is not recreated.
                if ( Filename.Length > 0 && Services.Count > 0)
                {
                    Services.WriteXml(Filename);
                    Console.WriteLine("SaveStartupStatus saved at  {0}", Filename);
                }
                else
                {
                    Console.WriteLine("SaveStartupStatus no status to save");              
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SaveStartupStatus exception {0}", ex.Message);             
                return false;
            }
            return true;
        }

        /// <summary>
        /// retreive last startup type of service from the ServiceStatus file
        /// </summary>
        public static string GetLastServiceStaartupType(string serviceName , string Filename)
        {
            if (Services == null)
            {
                Services = new ServiceStatus.ServiceStatDataTable();
            }
            // Reads the file into the shared table, then returns the first row whose Name matches,
            // ignoring case. The result is "delayed-auto" for an auto row with DelayStart,
            // otherwise the lower-cased StartupType, or "" when no row matches.
            Services.ReadXml(Filename);
            foreach (ServiceStatus.ServiceStatRow item in Services)
            {
                if (item.Name.ToLower() != serviceName.ToLower())
                {
                    continue;
                }
                if ( item.StartupType.ToLower()  == "auto" && item.DelayStart )
                    return "delayed-auto";
                return item.StartupType.ToLower();
            }
            return string.Empty; 
        }
    }
}
