// Stand-in for sc.exe: "config NAME start= auto|delayed-auto|demand|disabled" and "start NAME",
// on the Win32_Service instances of the machine file named by STANDIN_MACHINE.
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using WindowsManagement;

class Sc
{
    const int ServiceDoesNotExist = 1060;

    static int Main(string[] args)
    {
        var machine = new MachineFile();
        XElement service = args.Length > 1 ? machine.Find("Win32_Service", "Name", args[1]) : null;
        if (args.Length == 4 && args[0] == "config" && args[2] == "start=")
        {
            string mode;
            switch (args[3].ToLowerInvariant())
            {
                case "auto": case "delayed-auto": mode = "Auto"; break;
                case "demand": mode = "Manual"; break;
                case "disabled": mode = "Disabled"; break;
                default: return Usage();
            }
            if (service == null)
                return NotFound();
            bool delayed = args[3] == "delayed-auto";
            MachineFile.Set(service, "StartMode", mode);
            MachineFile.Set(service, "DelayedAutoStart", delayed);
            machine.Save();
            // The service manager keeps the delayed flag in the service's registry key; only a
            // registry of the run's own (MONO_REGISTRY_PATH) is written.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + args[1]))
                    key.SetValue("DelayedAutostart", delayed ? 1 : 0, RegistryValueKind.DWord);
            }
            Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
            return 0;
        }
        if (args.Length == 2 && args[0] == "start")
        {
            if (service == null)
                return NotFound();
            if ((string)MachineFile.Get(service, "StartMode") == "Disabled")
            {
                Console.WriteLine("[SC] StartService FAILED 1058:\n\nThe service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
                return 1058;
            }
            if ((string)MachineFile.Get(service, "State") == "Running")
            {
                Console.WriteLine("[SC] StartService FAILED 1056:\n\nAn instance of the service is already running.");
                return 1056;
            }
            string command = MachineFile.Get(service, "PathName") as string;
            if (!string.IsNullOrEmpty(command))
            {
                string[] parts = command.Split(new[] { ' ' }, 2);
                var psi = new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : "") { UseShellExecute = false };
                MachineFile.Set(service, "ProcessId", (uint)Process.Start(psi).Id);
            }
            MachineFile.Set(service, "State", "Running");
            machine.Save();
            // Only the service name is printed, while sc.exe also prints the service's type, state
            // and process ID after a start.
            Console.WriteLine("SERVICE_NAME: " + args[1]);
            return 0;
        }
        return Usage();
    }

    static int NotFound()
    {
        Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
        return ServiceDoesNotExist;
    }

    static int Usage()
    {
        Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the Service Control Manager and services.");
        return 1639;
    }
}
