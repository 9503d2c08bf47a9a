/*
 * Sets up a small process tree and a machine description, runs UnlockProcess64.exe to free the app
 * folder, and then checks processes, service start modes and states, and a scheduled task state.
 * The constructor starts a shell named services that launches three copies of sleep and prints
 * their PIDs. It writes machine.xml with three Win32_Service instances and one MSFT_ScheduledTask,
 * plus a registry with DelayedAutostart for AppSvc. env points the programs at these files and
 * puts the build output first on PATH. Free runs the program with a fixed set of options, Machine
 * reads a property back from machine.xml after the program has changed it, and Dispose kills every
 * started process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class UnlockProcessTests : IDisposable
    {
        readonly string dir = Support.TempDir();
        readonly Process services;
        /// <summary>
        /// The PIDs are read in the order the shell started the processes.
        /// </summary>
        readonly int appPid, workerPid, helperPid;
        readonly Dictionary<string, string> env;

        /// <summary>
        /// A process named "services" (where 007 stops climbing the parent chain) starts a service
        /// process from the folder to free, a worker named on the command line and a helper service.
        /// </summary>
        public UnlockProcessTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            // Copies of /bin/sh and /bin/sleep give each process the file name the tests expect:
            // services, appsvc, worker and helper.
            File.Copy("/bin/sh", Path.Combine(dir, "services"));
            File.Copy("/bin/sleep", Path.Combine(dir, "app", "appsvc"));
            File.Copy("/bin/sleep", Path.Combine(dir, "worker"));
            File.Copy("/bin/sleep", Path.Combine(dir, "helper"));
            foreach (string file in new[] { "services", "app/appsvc", "worker", "helper" })
                Process.Start("chmod", "+x " + Path.Combine(dir, file)).WaitForExit();
            // Each "& echo $!" prints the PID of the job just put in the background. "wait" keeps
            // the shell running as their parent while the sleeps last 600 seconds.
            var psi = new ProcessStartInfo(Path.Combine(dir, "services"), "-c \"./app/appsvc 600 & echo $!; ./worker 600 & echo $!; ./helper 600 & echo $!; wait\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = dir;
            services = Process.Start(psi);
            // ReadLine blocks until each PID is printed, so all three are known before machine.xml
            // is written.
            appPid = int.Parse(services.StandardOutput.ReadLine());
            workerPid = int.Parse(services.StandardOutput.ReadLine());
            helperPid = int.Parse(services.StandardOutput.ReadLine());
            // AppSvc and HelperSvc carry the live PIDs. Spooler has PID 0, so Service marks it
            // Stopped, and the test expects its Auto start mode to be left alone.
            new XElement("machine",
                new XElement("class", new XAttribute("name", "Win32_Service"),
                    Service("AppSvc", "App Service", "Auto", appPid),
                    Service("HelperSvc", "Helper Service", "Manual", helperPid),
                    Service("Spooler", "Print Spooler", "Auto", 0)),
                new XElement("class", new XAttribute("name", "MSFT_ScheduledTask"),
                    new XElement("instance", Property("TaskName", "AppTask"), Property("State", "Ready"))))
                .Save(Path.Combine(dir, "machine.xml"));
            // Stored as an int, and only for AppSvc. After restore, FreeThenRestore expects
            // DelayedAutoStart True on that service alone.
            Support.SetRegistry(Path.Combine(dir, "reg"), @"SYSTEM\CurrentControlSet\Services\AppSvc", "DelayedAutostart", 1);
            env = new Dictionary<string, string> { { "STANDIN_MACHINE", Path.Combine(dir, "machine.xml") },
                { "MONO_REGISTRY_PATH", Path.Combine(dir, "reg") }, { "PATH", Support.Out + ":" + Environment.GetEnvironmentVariable("PATH") } };
        }

        static XElement Service(string name, string displayName, string startMode, int pid)
        {
            // Any pid above 0 means Running. ProcessId is typed uint32, while the other properties
            // carry no type.
            return new XElement("instance", Property("Name", name), Property("DisplayName", displayName),
                Property("State", pid > 0 ? "Running" : "Stopped"), Property("StartMode", startMode),
                new XElement("property", new XAttribute("name", "ProcessId"), new XAttribute("type", "uint32"), pid));
        }

        static XElement Property(string name, string value)
        {
            return new XElement("property", new XAttribute("name", name), value);
        }

        string Machine(string className, string key, string name, string property)
        {
            // Picks the instance of className whose key property equals name, then returns the
            // named property. Single throws unless exactly one instance and one property match, so
            // a missing or duplicated entry fails the test.
            return XElement.Load(Path.Combine(dir, "machine.xml")).Elements("class").Where(c => (string)c.Attribute("name") == className)
                .Elements("instance").Single(i => i.Elements().Any(p => (string)p.Attribute("name") == key && p.Value == name))
                .Elements().Single(p => (string)p.Attribute("name") == property).Value;
        }

        static bool Alive(int pid)
        {
            // A process counts as alive only while its /proc stat file exists and the state after
            // the name's closing parenthesis is not Z. A zombie therefore counts as dead.
            return File.Exists("/proc/" + pid + "/stat") && !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");
        }

        string Free(string extra, string exe = "UnlockProcess64.exe")
        {
            // Every call frees the app folder, kills worker, stops HelperSvc and disables AppTask.
            // extra adds options before /log.
            int exitCode = Support.Run(exe, "/path " + Path.Combine(dir, "app") + " /process worker /services HelperSvc /taskschd AppTask" +
                extra + " /log " + Path.Combine(dir, "free.log"), env, out _);
            string log = File.ReadAllText(Path.Combine(dir, "free.log"));
            // The log is passed as the failure message so a nonzero exit code shows what the
            // program wrote.
            Assert.True(exitCode == 0, log);
            return log;
        }

        [Fact]
        public void FreeThenRestore()
        {
            // The snapshot goes to status.xml, which the restore run reads back.
            string log = Free(" /servicepath " + Path.Combine(dir, "status.xml"));
            Assert.Contains("Process is appsvc PID: " + appPid + " Service Name AppSvc", log);
            Assert.False(Alive(appPid));
            Assert.False(Alive(workerPid));
            Assert.False(Alive(helperPid));
            Assert.Equal("Disabled", Machine("Win32_Service", "Name", "AppSvc", "StartMode"));
            Assert.Equal("Disabled", Machine("Win32_Service", "Name", "HelperSvc", "StartMode"));
            Assert.Equal("Stopped", Machine("Win32_Service", "Name", "AppSvc", "State"));
            Assert.Equal("Auto", Machine("Win32_Service", "Name", "Spooler", "StartMode"));
            Assert.Equal("Disabled", Machine("MSFT_ScheduledTask", "TaskName", "AppTask", "State"));

            // Restore reuses the same snapshot and task. Start modes return to their saved values,
            // HelperSvc runs again, and status.xml.prev appears beside the snapshot.
            Assert.Equal(0, Support.Run("UnlockProcess64.exe", "/enable /start /servicepath " + Path.Combine(dir, "status.xml") +
                " /taskschd AppTask /log " + Path.Combine(dir, "restore.log"), env, out _));
            Assert.Equal("Auto", Machine("Win32_Service", "Name", "AppSvc", "StartMode"));
            Assert.Equal("True", Machine("Win32_Service", "Name", "AppSvc", "DelayedAutoStart"));
            Assert.Equal("Manual", Machine("Win32_Service", "Name", "HelperSvc", "StartMode"));
            Assert.Equal("Running", Machine("Win32_Service", "Name", "HelperSvc", "State"));
            Assert.Equal("Ready", Machine("MSFT_ScheduledTask", "TaskName", "AppTask", "State"));
            Assert.True(File.Exists(Path.Combine(dir, "status.xml.prev")));
        }

        [Fact]
        public void DryRunStopsAndKillsNothing()
        {
            // Without /servicepath the snapshot is saved beside the program.
            string log = Free(" /dry", Path.Combine(Support.Host(dir), "UnlockProcess64.exe"));
            Assert.True(File.Exists(Path.Combine(dir, "host", "ServiceStatus.xml")));
            // In a dry run the log still names the kill, but every process stays alive and no
            // service is changed.
            Assert.Contains("killing process worker", log);
            Assert.True(Alive(appPid));
            Assert.True(Alive(workerPid));
            Assert.True(Alive(helperPid));
            Assert.Equal("Running", Machine("Win32_Service", "Name", "AppSvc", "State"));
            Assert.Equal("Auto", Machine("Win32_Service", "Name", "AppSvc", "StartMode"));
        }

        public void Dispose()
        {
            // One shell kill covers the three sleeps and the services shell. Errors for PIDs that
            // are already gone are discarded.
            Process.Start("sh", string.Format("-c \"kill {0} {1} {2} {3} 2>/dev/null\"", appPid, workerPid, helperPid, services.Id)).WaitForExit();
        }
    }
}
