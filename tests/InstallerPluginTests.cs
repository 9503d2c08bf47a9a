/*
 * Runs installer plug-ins through InstallerHost.exe from a per-test temp directory and checks the
 * text the host prints. Each Host call rewrites detection.xml from the detections list, so a test
 * changes detected values by editing the list before the call. BundleInfo.xml and the registry
 * folder can be rewritten between calls in the same way. Registry reads back a value that a
 * plug-in stored under the install key. The cases cover the HFR version gate, deploy-tool
 * prerequisites, which components are removable, restart flags and logging of a detected
 * application version.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The installer plug-ins, each set up and run by the example installer host.</summary>
    public class InstallerPluginTests
    {
        const string Install = @"SOFTWARE\Impact360\Install";
        readonly string dir = Support.TempDir();
        readonly Dictionary<string, string> env;
        /// <summary>
        /// Each row is section, parameter and value. Index 4 is the SP row that
        /// HFRValidationVersionGate changes.
        /// </summary>
        readonly List<string[]> detections = new List<string[]>
        {
            new[] { "Environment", "COMPUTERNAME", "" },
            new[] { "Environment", "IMPACT360SOFTWAREDIR", @"C:\Impact360\Software" },
            new[] { "Environment", "IMPACT360DATADIR", @"C:\Impact360\Data" },
            new[] { "InfoParametersSection", "PlatformText", "Application" },
            new[] { "InfoParametersSection", "SP", "3" },
            new[] { "LatestBundle", "Name", "HFR4" },
            new[] { "LatestBundle", "Version", "4" },
            new[] { "LatestBundle", "TopOf", "3" },
            new[] { "LatestBundle", "Type", "HFR" },
            new[] { "LatestBundle", "Status", "Installed" },
        };

        public InstallerPluginTests()
        {
            // The host and its interface assembly are copied into dir. The plug-in is passed by
            // its full path under Support.Out.
            foreach (string file in new[] { "InstallerHost.exe", "Rinst.Interfaces.dll" })
                File.Copy(Path.Combine(Support.Out, file), Path.Combine(dir, file));
            // Bundle 5 sits on top of SP 3 and is newer than the detected LatestBundle version 4.
            Bundle(5);
            // BrandedDisplayVersion and BrandedDisplayMinorVersion form the installed version
            // 15.2, which matches ProductVersion 15.2.0 in BundleInfo.xml.
            Support.SetRegistry(Path.Combine(dir, "reg"), Install, "PlatformText", "Application", "BrandedDisplayVersion", "15", "BrandedDisplayMinorVersion", "2", "SP", "3");
            env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", Path.Combine(dir, "reg") } };
        }

        void Bundle(int version)
        {
            // Writes one bundle named HFR<version> with that version, on top of SP 3 and for
            // product version 15.2.0.
            File.WriteAllText(Path.Combine(dir, "BundleInfo.xml"), "<BundleInfo ProductVersion=\"15.2.0\" BuildNumber=\"120\"><Bundles><Bundle name=\"HFR" + version +
                "\" displayName=\"Impact 360 HFR\" shortName=\"HFR\" type=\"HFR\" version=\"" + version + "\" topof=\"3\" /></Bundles></BundleInfo>");
        }

        string Host(string args)
        {
            new XElement("ExtractedParamsDS", detections.Select(d => new XElement("ParamsTable",
                new XElement("SectionName", d[0]), new XElement("ParamName", d[1]), new XElement("Value", d[2]))))
                .Save(Path.Combine(dir, "detection.xml"));
            // The exit code is ignored and callers inspect only the output. Each key=value
            // argument is one token, quoted when it contains spaces, and dir is the working
            // directory.
            Support.Run(Path.Combine(dir, "InstallerHost.exe"), "\"" + Path.Combine(Support.Out, "Syravex.Impact360.SRValidator.HFRValidationPlugin.dll") + "\" detection.xml " + args, env, out string output, dir);
            return output;
        }

        string Registry(string name)
        {
            // The registry folder keeps each key's values in values.xml under a lower-cased path.
            // Single throws if the value is absent.
            return XElement.Load(Path.Combine(dir, "reg", "LocalMachine", "software", "impact360", "install", "values.xml"))
                .Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
        }

        [Fact]
        public void HFRValidationVersionGate()
        {
            string validate = "class=HFRValidationPlugin \"property:Full Platform Name=Impact 360 HFR\"";
            // Bundle 5 over the detected 4 passes.
            Assert.Contains("FinalChecking: True", Host(validate));

            // A bundle equal to the detected version is reported as already installed but still
            // passes.
            Bundle(4);
            string same = Host(validate);
            Assert.Contains("The current installed HFR version is already installed.", same);
            Assert.Contains("FinalChecking: True", same);

            // Installed 16.2 against 15.2 in BundleInfo.xml fails the product check.
            Support.SetRegistry(Path.Combine(dir, "reg"), Install, "BrandedDisplayVersion", "16");
            Assert.Contains("Failed: Product validation failure. The current installed version 16.2 is different than the version you attempt to install 15.2.", Host(validate));

            Support.SetRegistry(Path.Combine(dir, "reg"), Install, "BrandedDisplayVersion", "15");
            // A detected SP of 2 against the bundle's topof 3 fails the prerequisite check.
            detections[4][2] = "2";
            Assert.Contains("Failed: Impact 360 HFR prerequisite validation failure. The current installed version is different to the version you attempt to install.", Host(validate));
        }

        [Fact]
        public void DeployToolChecksPrerequisites()
        {
            detections.Add(new[] { "Applications", "{74644413-F2E5-4077-9FE9-23CF3A261592}", "15.2.1.120" });
            detections.Add(new[] { "Applications", "{KB-0001}", "1.0.3" });
            File.WriteAllText(Path.Combine(dir, "DeployToolPrerequisite.xml"), "<Prerequisite><V15.2><Name>Server</Name><Guid>{74644413-F2E5-4077-9FE9-23CF3A261592}</Guid>" +
                "<MinVersion>15.2.1.100</MinVersion><MinWFOPackage>110</MinWFOPackage><MinKBVersion><Name>Recorder</Name><GUID>{KB-0001}</GUID><Version>1.0.3</Version></MinKBVersion></V15.2></Prerequisite>");
            Assert.Contains("FinalChecking: True", Host("class=DeployToolPlugin"));

            // Replaces the KB row with 1.0.2, below the 1.0.3 minimum.
            detections.RemoveAt(detections.Count - 1);
            detections.Add(new[] { "Applications", "{KB-0001}", "1.0.2" });
            Assert.Contains("Failed: The installed Recorder KB does not meet the minimum requirement. Install version 1.0.3 or higher.", Host("class=DeployToolPlugin"));
        }

        [Fact]
        public void ComponentsValidationDecidesRemovable()
        {
            // Cleanser with a SkipInstall prereq naming this GUID is not removable, while Recorder
            // without a prereq is.
            detections.Add(new[] { "ComponentsNotInstalledBySR", "{AAAA0000-0000-0000-0000-000000000001}", "Cleanser" });
            string components = "class=HFRComponentsValidationPlugin removable=true ";
            Assert.Contains("Removable=False", Host(components + "component=Cleanser \"prereq:c=SkipInstall|{AAAA0000-0000-0000-0000-000000000001}|Cleanser\""));
            Assert.Contains("Removable=True", Host(components + "component=Recorder"));

            // Post HF Manager stores ValidateInDeployTool=True, and Recorder then stops being
            // removable. 3_WFODeploy sets it back to False. The flag persists in the registry
            // between runs, so these calls must keep this order.
            Assert.Contains("Removable=True", Host(components + "\"component=Post HF Manager\""));
            Assert.Equal("True", Registry("ValidateInDeployTool"));
            Assert.Contains("Removable=False", Host(components + "component=Recorder"));

            Host(components + "component=3_WFODeploy");
            Assert.Equal("False", Registry("ValidateInDeployTool"));
            Assert.Contains("Removable=True", Host(components + "component=Recorder"));
        }

        [Fact]
        public void PostValidationSetsRestartFlags()
        {
            // On install a Post component sets Restart. On Uninstall only a Pre component sets
            // RestartOnRemove.
            Assert.Contains("Restart=True RestartOnRemove=False", Host("class=HFRPostValidationPlugin \"component=Post Service Manager\""));
            Assert.Contains("Restart=False RestartOnRemove=False", Host("class=HFRPostValidationPlugin \"component=Post Service Manager\" action=Uninstall"));
            Assert.Contains("Restart=False RestartOnRemove=True", Host("class=HFRPostValidationPlugin \"component=Pre Service Manager\" action=Uninstall"));
        }

        [Fact]
        public void WebLogicUpdateLogsDetectedVersion()
        {
            detections.Add(new[] { "Applications", "Oracle WebLogic", "12.2.1.4" });
            // The two spaces before '=' belong to the expected log line.
            Assert.Contains("[HFRWebLogicUpdatePlugin] version  = 12.2.1.4", Host("class=HFRWebLogicUpdatePlugin"));
        }
    }
}
