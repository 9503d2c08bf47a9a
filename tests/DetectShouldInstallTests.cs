/*
 * Builds a throwaway install under a fresh temp directory for each run. It copies the plug-in and
 * its native library into the host's DetectorPlugin folder, writes a file registry handed over by
 * MONO_REGISTRY_PATH, and adds component, bundle, kit and hotfix XML files and a Program Files
 * tree. Detect then runs Detector.exe with environment variables pointing at all of these and
 * reads its out.xml into section-to-key-to-value tables, which the tests check.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The DetectShouldInstall plug-in, loaded by the detector example from DetectorPlugin/ on a kit the test writes.</summary>
    public class DetectShouldInstallTests
    {
        /// <summary>
        /// G(3) gives "{C0000003-0000-4000-8000-000000000000}"; n is meant to be one digit, and the
        /// tests use 1 to 8.
        /// </summary>
        static string G(int n)
        {
            return "{C000000" + n + "-0000-4000-8000-000000000000}";
        }

        /// <summary>
        /// Each component is { Name, Version, GUID, ParentGUID }. The string[] is passed to
        /// string.Format as its whole argument array, so {0} to {3} pick those four entries, and
        /// Name doubles as DisplayName.
        /// </summary>
        static string Kit(params string[][] components)
        {
            return "<ComponentsInfo>" + string.Concat(components.Select(c => string.Format("<Component Name=\"{0}\" DisplayName=\"{0}\" Version=\"{1}\" GUID=\"{2}\" ParentGUID=\"{3}\"/>", c))) + "</ComponentsInfo>";
        }

        /// <summary>
        /// With dotNetRelease false, the .NET 4 Full Release value is left out; everything else is
        /// written the same.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> Detect(bool dotNetRelease = true)
        {
            string dir = Support.TempDir();
            string plugins = Path.Combine(Support.Host(dir), "DetectorPlugin");
            Directory.CreateDirectory(plugins);
            foreach (string file in new[] { "Syravex.Impact360.SRDetector.DetectShouldInstall.dll", "libadvapi32.so" })
                File.Copy(Path.Combine(Support.Out, "DetectorPlugin", file), Path.Combine(plugins, file));
            // Every registry value goes to the file registry at reg, which the detector reads
            // through MONO_REGISTRY_PATH.
            string reg = Path.Combine(dir, "reg"), uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            Support.SetRegistry(reg, @"SOFTWARE\Impact360\Install", "PlatformText", "Application", "Version", "15", "Minor Version", "2", "SP", "3");
            // The installed bundle is HFR4 on top of 3, and its installed-components list is the
            // components.xml written below.
            Support.SetRegistry(reg, @"SOFTWARE\Impact360\Install\Current\Impact 360 HFR", "Name", "HFR4", "DisplayName", "Impact 360 HFR", "Type", "HFR",
                "Version", 4, "TopOf", 3, "InstalledDate", "2026-10-01", "InstalledComponents", Path.Combine(dir, "components.xml"));
            Support.SetRegistry(reg, uninstall + G(1), "DisplayName", "Recorder", "DisplayVersion", "15.2.1.10");
            Support.SetRegistry(reg, uninstall + G(2), "DisplayName", "Viewer", "DisplayVersion", "15.2.1.5");
            Support.SetRegistry(reg, uninstall + G(3), "DisplayName", "Archiver", "DisplayVersion", "15.2.2.0");
            Support.SetRegistry(reg, uninstall + G(4), "DisplayName", "Speech", "DisplayVersion", "15.2.1.3");
            Support.SetRegistry(reg, uninstall + G(6), "DisplayName", "Tools", "DisplayVersion", "15.2.1.1");
            Support.SetRegistry(reg, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (dotNetRelease)
                Support.SetRegistry(reg, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528449);
            Support.SetRegistry(reg, @"SOFTWARE\Eclipse Adoptium\JRE\11.0.20.8");
            // Only Recorder is listed here, which keeps it out of ComponentsNotInstalledBySR and
            // out of the skip lists.
            File.WriteAllText(Path.Combine(dir, "components.xml"), "<InstalledComponents><InstalledComponent GUID=\"" + G(1) + "\" Version=\"15.2.1.10\" Name=\"Recorder\"/></InstalledComponents>");
            Directory.CreateDirectory(Path.Combine(dir, "tmp", "CurrentPackage"));
            // The package being installed carries HFR5, yet LatestBundle reports the installed
            // HFR4 from the registry.
            File.WriteAllText(Path.Combine(dir, "tmp", "CurrentPackage", "BundleInfo.xml"), "<BundleInfo ProductVersion=\"15.2.0\" BuildNumber=\"1\"><Bundles>" +
                "<Bundle name=\"HFR5\" displayName=\"Impact 360 HFR\" shortName=\"HFR\" type=\"HFR\" version=\"5\" topof=\"3\" /></Bundles></BundleInfo>");
            // c5, which is G(5) and Mobile in the kit, is the only Database-only component, so on
            // this Application platform Mobile goes to SkipInstall.
            File.WriteAllText(Path.Combine(plugins, "ComponentsToPlatforms.xml"), "<Components>" + string.Concat(Enumerable.Range(1, 8).Select(n =>
                "<Component><Name>c" + n + "</Name><GUID>" + G(n) + "</GUID><Platforms>" + (n == 5 ? "Database" : "Application,Database") + "</Platforms></Component>")) +
                "<Component><Name>OpenJDK</Name><GUID/><Platforms>Application</Platforms></Component><Component><Name>DotNet48</Name><GUID/><Platforms>Application</Platforms></Component></Components>");
            File.WriteAllText(Path.Combine(plugins, "KitContent.xml"), Kit(new[] { "Recorder", "15.2.1.10", G(1), "" }, new[] { "Viewer", "15.2.1.7", G(2), "" },
                new[] { "Archiver Hotfix 1", "15.2.1.9", "{H3}", G(3) }, new[] { "Speech Hotfix 2", "15.2.1.3", "{H4}", G(4) }, new[] { "Mobile", "15.2.1.0", G(5), "" },
                new[] { "OpenJDK", "11.0.16", "", "" }, new[] { "DotNet48", "4.8.0", "", "" }, new[] { "Cleanser", "15.2.1.2", G(8), "" }));
            // Hotfix folders 1 and 2 hold the Cleanser and Tools hotfixes; Tools Hotfix 9 has an
            // empty version.
            File.WriteAllText(Path.Combine(plugins, "KitContent_1_Hotfixes.xml"), Kit(new[] { "Cleanser Hotfix 1", "15.2.1.1", "{HE1}", G(8) }, new[] { "Cleanser Hotfix 2", "15.2.1.2", "{HE2}", G(8) }));
            File.WriteAllText(Path.Combine(plugins, "KitContent_2_Hotfixes.xml"), Kit(new[] { "Tools Hotfix 7", "15.2.1.7", "{H67}", G(6) }, new[] { "Tools Hotfix 8", "15.2.1.8", "{H68}", G(6) },
                new[] { "Tools Hotfix 9", "", "{H69}", G(6) }));
            File.WriteAllText(Path.Combine(plugins, "BrandingInfo.xml"), "<BrandingInformation><BrandName>Syravex</BrandName></BrandingInformation>");
            Directory.CreateDirectory(Path.Combine(dir, "pf", "Server Readiness", "Installer", "DB"));
            // LastDB.xml under ProgramFiles gives the SRPropertiesDB section its DBServer value,
            // SQL01.
            File.WriteAllText(Path.Combine(dir, "pf", "Server Readiness", "Installer", "DB", "LastDB.xml"), "<ComponentProperties xmlns=\"http://tempuri.org/ComponentProperties.xsd\">" +
                "<ComponentPropertiesTable><PropertyName>DBServer</PropertyName><PropertyValue>SQL01</PropertyValue></ComponentPropertiesTable></ComponentProperties>");
            var env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", reg }, { "TMPDIR", Path.Combine(dir, "tmp") }, { "ProgramFiles", Path.Combine(dir, "pf") },
                { "IMPACT360SOFTWAREDIR", Path.Combine(dir, "sw") }, { "IMPACT360DATADIR", Path.Combine(dir, "data") }, { "STANDIN_MACHINE", Path.Combine(dir, "none.xml") } };
            // Detector.exe must exit with 0 before out.xml is read through DetectorTests.Read.
            Assert.Equal(0, Support.Run(Path.Combine(dir, "host", "Detector.exe"), Path.Combine(dir, "out.xml") + " Services", env, out _, dir));
            return DetectorTests.Read(Path.Combine(dir, "out.xml"));
        }

        [Fact]
        public void MainKitRules()
        {
            var table = Detect();
            Assert.Equal("Application", table["InfoParametersSection"]["PlatformText"]);
            Assert.Equal("HFR4", table["LatestBundle"]["Name"]);
            Assert.Equal("SQL01", table["SRPropertiesDB"]["DBServer"]);
            Assert.Equal("Syravex", table["Branding"]["BrandName"]);
            var notBySR = table["ComponentsNotInstalledBySR"];
            // Viewer, Archiver Hotfix 1 and Speech Hotfix 2 are exactly the main-kit entries whose
            // GUID or parent GUID has an uninstall entry without being listed in components.xml.
            Assert.Equal(new[] { "Archiver Hotfix 1", "Speech Hotfix 2", "Viewer" }, notBySR.Values.OrderBy(v => v).ToArray());
            var skipVersion = table["SkipInstall_GUIDVersion"];
            Assert.Equal("Viewer", skipVersion[G(2) + "-15.2.1.7"]);
            Assert.Equal("Archiver Hotfix 1", skipVersion["{H3}-15.2.1.9"]);
            Assert.Equal("Speech Hotfix 2", skipVersion["{H4}-15.2.1.3"]);
            Assert.False(skipVersion.ContainsKey(G(1) + "-15.2.1.10"));
            var skip = table["SkipInstall"];
            Assert.Equal("Mobile", skip[G(5)]);
            // OpenJDK and DotNet48 have no GUID and are keyed by name.
            Assert.Equal("OpenJDK", skip["OpenJDK"]);
            Assert.Equal("DotNet48", skip["DotNet48"]);
            // Cleanser has no uninstall entry and runs on both platforms, and it stays out of
            // SkipInstall.
            Assert.False(skip.ContainsKey(G(8)));

            // Without the .NET 4 Release value, DotNet48 is installed.
            Assert.False(Detect(false)["SkipInstall"].ContainsKey("DotNet48"));
        }

        [Fact]
        public void HotfixFolderRules()
        {
            var table = Detect();
            // Cleanser Hotfix 1 gets a GUID-version key, and Cleanser Hotfix 2 gets a key with the
            // folder index 1 appended, matching KitContent_1_Hotfixes.xml.
            Assert.Equal("Cleanser Hotfix 1", table["SkipInstall_GUIDVersion"]["{HE1}-15.2.1.1"]);
            Assert.Equal("Cleanser Hotfix 2", table["SkipInstall_GUIDVersionIndex"]["{HE2}-15.2.1.2-1"]);
            Assert.Equal("Tools Hotfix 7", table["SkipInstall_GUIDVersion"]["{H67}-15.2.1.7"]);
            Assert.False(table["SkipInstall_GUIDVersion"].ContainsKey("{H68}-15.2.1.8"));
            var skip = table["SkipInstall"];
            // Step keys are the folder index, an underscore and the step name; only index 2 keeps
            // all six steps.
            foreach (string step in new[] { "Pre Steps", "Post Steps", "Reboot Server", "Pre Service Manager", "Post Service Manager", "WFODeploy" })
            {
                Assert.True(skip.ContainsKey("1_" + step));
                Assert.False(skip.ContainsKey("2_" + step));
                Assert.True(skip.ContainsKey("3_" + step));
            }
        }
    }
}
