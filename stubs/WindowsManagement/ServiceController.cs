// Stand-in for System.ServiceProcess on a machine without Windows: services are the Win32_Service
// instances of the machine file named by STANDIN_MACHINE (Name, DisplayName, State, StartMode,
// ProcessId); Stop ends the service's process and marks it stopped in that file.
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using WindowsManagement;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// Each read goes back to the machine file, whereas System.ServiceProcess caches the status
        /// until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string state = ((string)MachineFile.Get(Instance(new MachineFile()), "State") ?? "Stopped").Replace(" ", "");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state, true);
            }
        }

        public static ServiceController[] GetServices()
        {
            return new MachineFile().Instances("Win32_Service")
                .Select(i => new ServiceController((string)MachineFile.Get(i, "Name"))).ToArray();
        }

        public void Stop()
        {
            var machine = new MachineFile();
            XElement service = Instance(machine);
            if (!string.Equals((string)MachineFile.Get(service, "State"), "Running", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.'.");
            object pid = MachineFile.Get(service, "ProcessId");
            if (pid != null && Convert.ToInt32(pid) > 0)
            {
                try
                {
                    Process.GetProcessById(Convert.ToInt32(pid)).Kill();
                }
                catch (ArgumentException)
                {
                    // The service's process had already ended.
                }
            }
            MachineFile.Set(service, "State", "Stopped");
            MachineFile.Set(service, "ProcessId", 0u);
            machine.Save();
        }

        XElement Instance(MachineFile machine)
        {
            XElement service = machine.Find("Win32_Service", "Name", ServiceName);
            if (service == null)
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            return service;
        }

        public void Dispose()
        {
        }
    }
}
