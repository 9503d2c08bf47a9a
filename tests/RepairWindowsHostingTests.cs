/*
 * Builds a scratch Windows layout in a temporary folder: a registry with two hosting-bundle
 * uninstall entries, an applicationHost.config and a web.config. It runs RepairWindowsHosting.exe
 * twice against that layout. The checks show that the newer entry's installer is started with
 * "/quiet /norestart" once per run, and that applicationHost.config holds exactly one aspNetCore
 * section, global module and module even after two runs. They also show that the old module name
 * leaves web.config while other text survives, and that a registry with only a 6.0 bundle starts
 * no installer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class RepairWindowsHostingTests
    {
        /// <summary>
        /// Support.SetRegistry lowercases this path when it turns it into folders.
        /// </summary>
        const string Uninstall = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void RepairStartsNewestBundleAndFixesConfigs()
        {
            string dir = Support.TempDir();
            // The installer takes a while, and the configs are fixed only after it has ended.
            string installer = Path.Combine(dir, "installer");
            // exec replaces the script with hosting-bundle-installer, and "$@" forwards the
            // arguments unchanged. The lines in argsLog are therefore exactly what
            // RepairWindowsHosting.exe passed.
            File.WriteAllText(installer, "#!/bin/sh\nsleep 1\nexec " + Path.Combine(Support.Out, "hosting-bundle-installer") + " \"$@\"\n");
            Process.Start("chmod", "+x " + installer).WaitForExit();
            string registry = Path.Combine(dir, "reg");
            // The {OLD} entry points to a path that does not exist. The log check below expects
            // the {NEW} installer path with " /uninstall" cleaned off.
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
            File.WriteAllText(webConfig, "<!-- café -->\n<modules>\n      <add name=\"AspNetCoreModule\" />\n</modules>");
            string argsLog = Path.Combine(dir, "installer.args");
            // windir and SystemDrive place the inetsrv config, the Temp log and inetpub\wwwroot
            // inside dir, where the assertions read them.
            var env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry }, { "windir", Path.Combine(dir, "win") },
                { "SystemDrive", Path.Combine(dir, "sys") }, { "HOSTING_INSTALLER_LOG", argsLog } };

            // Running twice tests that the edits are not repeated. Split returns one more part
            // than there are matches, so a count of 2 means the text appears exactly once.
            Assert.Equal(0, Support.Run("RepairWindowsHosting.exe", "", env, out _));
            Assert.Equal(0, Support.Run("RepairWindowsHosting.exe", "", env, out _));

            string content = File.ReadAllText(appHost);
            Assert.Equal(2, content.Split(new[] { "<section name=\"aspNetCore\"" }, 0).Length);
            Assert.Equal(2, content.Split(new[] { "aspnetcorev2.dll\" />" }, 0).Length);
            Assert.Equal(2, content.Split(new[] { "<add name=\"AspNetCoreModuleV2\" />" }, 0).Length);
            Assert.DoesNotContain("AspNetCoreModule\"", File.ReadAllText(webConfig));
            // The non-ASCII comment checks that web.config is rewritten without losing its
            // characters.
            Assert.Contains("<!-- café -->", File.ReadAllText(webConfig));
            string log = File.ReadAllText(Path.Combine(dir, "win", "Temp", "RepairWindowsHostingLog.txt"));
            Assert.Contains("Uninstall string for repair action (after cleaning) " + installer, log);
            Assert.Contains("Finish successfully!", log);
            // Each installer start appends one line, so two identical lines mean one start per
            // run.
            Assert.Equal(new[] { "/quiet /norestart", "/quiet /norestart" }, File.ReadAllLines(argsLog));

            // With no bundle newer than 8.0 there is nothing to repair.
            string oldRegistry = Path.Combine(dir, "reg-old");
            Support.SetRegistry(oldRegistry, Uninstall + "{OLD}", "DisplayName", "Microsoft .NET 6.0.5 - Windows Server Hosting",
                "DisplayVersion", "6.0.5.0", "UninstallString", installer + " /uninstall");
            // Only the registry changes; argsLog still holds the earlier runs. A count that stays
            // at 2 after this run shows no installer was started.
            env["MONO_REGISTRY_PATH"] = oldRegistry;
            Assert.Equal(0, Support.Run("RepairWindowsHosting.exe", "", env, out _));
            Assert.Contains("No windows hosting version to repair was found", File.ReadAllText(Path.Combine(dir, "win", "Temp", "RepairWindowsHostingLog.txt")));
            Assert.Equal(2, File.ReadAllLines(argsLog).Length);
        }
    }
}
