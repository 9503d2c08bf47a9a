using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class RepairWindowsHostingTests
    {
        const string Uninstall = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void RepairStartsNewestBundleAndFixesConfigs()
        {
            string dir = Support.TempDir();
            string installer = Path.Combine(Support.Out, "hosting-bundle-installer");
            string registry = Path.Combine(dir, "reg");
            Support.SetRegistry(registry, Uninstall + "{OLD}", "DisplayName", "Microsoft .NET 8.0.1 - Windows Server Hosting",
                "DisplayVersion", "8.0.1.0", "UninstallString", "/nonexistent/old-installer /uninstall");
            Support.SetRegistry(registry, Uninstall + "{NEW}", "DisplayName", "Microsoft .NET 8.0.11 - Windows Server Hosting",
                "DisplayVersion", "8.0.11.0", "UninstallString", installer + " /uninstall");
            string config = Path.Combine(dir, "win", "System32", "inetsrv", "config");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(Path.Combine(dir, "win", "Temp"));
            string appHost = Path.Combine(config, "applicationHost.config");
            File.WriteAllText(appHost, "<configuration><configSections><sectionGroup name=\"system.webServer\" /></configSections>" +
                "<system.webServer><globalModules /><modules /></system.webServer></configuration>");
            string wwwroot = Path.Combine(dir, "sys", "inetpub", "wwwroot");
            Directory.CreateDirectory(wwwroot);
            string webConfig = Path.Combine(wwwroot, "web.config");
            File.WriteAllText(webConfig, "<modules>\n      <add name=\"AspNetCoreModule\" />\n</modules>");
            string argsLog = Path.Combine(dir, "installer.args");
            var env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry }, { "windir", Path.Combine(dir, "win") },
                { "SystemDrive", Path.Combine(dir, "sys") }, { "HOSTING_INSTALLER_LOG", argsLog } };

            Assert.Equal(0, Support.Run("RepairWindowsHosting.exe", "", env, out _));
            Assert.Equal(0, Support.Run("RepairWindowsHosting.exe", "", env, out _));

            string content = File.ReadAllText(appHost);
            Assert.Equal(2, content.Split(new[] { "<section name=\"aspNetCore\"" }, 0).Length);
            Assert.Equal(2, content.Split(new[] { "aspnetcorev2.dll\" />" }, 0).Length);
            Assert.Equal(2, content.Split(new[] { "<add name=\"AspNetCoreModuleV2\" />" }, 0).Length);
            Assert.DoesNotContain("AspNetCoreModule\"", File.ReadAllText(webConfig));
            string log = File.ReadAllText(Path.Combine(dir, "win", "Temp", "RepairWindowsHostingLog.txt"));
            Assert.Contains("Uninstall string for repair action (after cleaning) " + installer, log);
            Assert.Contains("Finish successfully!", log);
            for (int i = 0; i < 50 && (!File.Exists(argsLog) || File.ReadAllLines(argsLog).Length < 2); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { "/quiet /norestart", "/quiet /norestart" }, File.ReadAllLines(argsLog));
        }
    }
}
