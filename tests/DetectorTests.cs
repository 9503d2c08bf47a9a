/*
 * Runs the detector executable against a Windows machine described by files in a per-test temp
 * directory. The constructor writes machine.xml with classes of property instances built by Class.
 * It also fills a file-backed registry and puts a copied assembly at win/system32/msi.dll. The env
 * dictionary passes those paths to each run. Detect runs Detector.exe with an output path and an
 * optional handler name, then turns the ParamsTable rows into a section, parameter and value map
 * through Read. DetectorDevicesTests uses Read too. xUnit builds a new instance for each test, so
 * every test starts from an unmodified machine and registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The detector library through its example host, on a small Windows server machine file and registry.</summary>
    public class DetectorTests
    {
        /// <summary>
        /// Holds machine.xml, the reg and win folders, each run's output file and Detector.log.
        /// </summary>
        readonly string dir = Support.TempDir();
        readonly string host;
        /// <summary>
        /// Points each detector run at the machine file, the registry folder and the win folder,
        /// and fixes the computer name to SRV01.
        /// </summary>
        readonly Dictionary<string, string> env;

        /// <summary>A class with instances written as "Name=value" or "Name:type=value" properties.</summary>
        internal static XElement Class(string name, params string[][] instances)
        {
            return new XElement("class", new XAttribute("name", name), instances.Select(i => new XElement("instance", i.Select(p =>
            {
                // Splits at the first '=' only, so a value may itself contain '='. The
                // Win32_LogicalFileAccess Security path relies on this.
                string[] pair = p.Split(new[] { '=' }, 2);
                // "Name=x" yields a single element and no type attribute, while
                // "IPAddress:string[]=..." yields a name and a type.
                string[] nameType = pair[0].Split(':');
                var property = new XElement("property", new XAttribute("name", nameType[0]));
                if (nameType.Length > 1)
                    property.Add(new XAttribute("type", nameType[1]));
                // An array type writes one item element per comma-separated part, so "a,b" gives
                // two items. Every other value is added whole as text.
                if (nameType.Length > 1 && nameType[1].EndsWith("[]"))
                    property.Add(pair[1].Split(',').Select(v => new XElement("item", v)));
                else
                    property.Add(pair[1]);
                return property;
            }))));
        }

        public DetectorTests()
        {
            host = Support.Host(dir);
            // The values are linked for the assertions. The adapter and its configuration share
            // one MAC address and the setting ID {S1} used by the registry entries below. The
            // memory size 8388608 is expected back as 8192.
            new XElement("machine",
                Class("Win32_OperatingSystem", new[] { "Name=Windows Server 2019|C:\\Windows|x", "Version=10.0.17763", "ServicePackMajorVersion:uint16=0", "TotalVisibleMemorySize:uint64=8388608" }),
                Class("Win32_Processor", new[] { "Name=Xeon Gold", "Version=Model 85", "NumberOfCores:uint32=2", "NumberOfLogicalProcessors:uint32=4" }),
                Class("Win32_ComputerSystem", new[] { "Name=SRV01", "UserName=SRV01\\admin", "Domain=WORKGROUP", "DomainRole:uint16=2", "NumberOfProcessors:uint32=1" }),
                Class("Win32_DiskDrive", new[] { "Index:uint32=0", "MediaType=Fixed hard disk media", "Model=Disk", "InterfaceType=SCSI", "Size:uint64=107374182400", "Partitions:uint32=1" }),
                Class("Win32_LogicalDisk", new[] { "DeviceID=C:", "Name=C:", "DriveType:uint32=3", "Description=Local Fixed Disk", "MediaType:uint32=12", "VolumeName=System", "FreeSpace:uint64=1073741824", "Size:uint64=107374182400", "FileSystem=NTFS" }),
                Class("Win32_OptionalFeature", new[] { "Name=IIS-WebServer", "InstallState:uint32=1" }),
                Class("Win32_NetworkAdapter", new[] { "Description=vmxnet3", "PNPDeviceID=PCI\\VEN_15AD", "MACAddress=00:50:56:AA:00:01", "NetConnectionStatus:uint16=2" }),
                Class("Win32_NetworkAdapterConfiguration", new[] { "IPEnabled:boolean=true", "MACAddress=00:50:56:AA:00:01", "SettingID={S1}", "IPAddress:string[]=10.0.0.5,fe80::1", "IPSubnet:string[]=255.255.255.0,64", "DefaultIPGateway:string[]=10.0.0.1", "DNSServerSearchOrder:string[]=10.0.0.2", "DHCPEnabled:boolean=false" }),
                Class("Win32_Service", new[] { "Name=Spooler", "Started:boolean=true", "StartMode=Auto" }),
                Class("Win32_LogicalFileAccess", new[] { "Security=Win32_LogicalFileSecuritySetting.Path=\"C:\\\\\"", "Trustee=Win32_SID.SID=\"S-1-5-32-544\"", "AccessMask:uint32=2032127" }),
                Class("Win32_SID", new[] { "SID=S-1-5-32-544", "AccountName=Administrators" }))
                .Save(Path.Combine(dir, "machine.xml"));
            // The registry folder the detector reads through the registry-path variable in env.
            string registry = Path.Combine(dir, "reg");
            Support.SetRegistry(registry, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\7-Zip", "DisplayName", "7-Zip", "DisplayVersion", "19.00", "UninstallString", "uninstall.exe");
            // Created without values, so the 32-bit uninstall key exists but lists nothing.
            Support.SetRegistry(registry, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            // Ties the NetBT binding to the adapter setting ID {S1}.
            Support.SetRegistry(registry, @"SYSTEM\CurrentControlSet\Services\NetBT\Linkage", "Bind", new[] { @"\Device\NetBT_Tcpip_{S1}" });
            // Enum gives the adapter's class GUID {C}, and Control\Network\{C}\{S1}\Connection
            // then gives its connection name. The test expects that name as NIC1 "Connection
            // Name".
            Support.SetRegistry(registry, @"SYSTEM\CurrentControlSet\Enum\PCI\VEN_15AD", "ClassGUID", "{C}");
            Support.SetRegistry(registry, @"SYSTEM\CurrentControlSet\Control\Network\{C}\{S1}\Connection", "PnpInstanceID", @"PCI\VEN_15AD", "Name", "Ethernet0");
            Directory.CreateDirectory(Path.Combine(dir, "win", "system32"));
            // Deleting this file makes the Applications handler fail, which
            // FailingHandlerIsLoggedAndOthersRun relies on.
            File.Copy(typeof(Uri).Assembly.Location, Path.Combine(dir, "win", "system32", "msi.dll"));
            // Environment variable names are case-sensitive on this host, so both spellings of the
            // Windows directory are supplied.
            env = new Dictionary<string, string> { { "STANDIN_MACHINE", Path.Combine(dir, "machine.xml") }, { "MONO_REGISTRY_PATH", registry },
                { "WinDir", Path.Combine(dir, "win") }, { "windir", Path.Combine(dir, "win") }, { "SystemDrive", "C:" }, { "COMPUTERNAME", "SRV01" } };
        }

        /// <summary>
        /// Collects every ParamsTable row by SectionName and ParamName. A repeated pair keeps the
        /// last value, and a row without a Value element maps to an empty string.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> Read(string file)
        {
            var table = new Dictionary<string, Dictionary<string, string>>();
            foreach (XElement row in XElement.Load(file).Elements("ParamsTable"))
            {
                string section = (string)row.Element("SectionName");
                if (!table.ContainsKey(section))
                    table[section] = new Dictionary<string, string>();
                table[section][(string)row.Element("ParamName")] = (string)row.Element("Value") ?? string.Empty;
            }
            return table;
        }

        /// <summary>
        /// A null section runs every handler, and a name limits the run to that handler. The run
        /// must exit 0. Detector.log is read from dir, the working directory passed to Support.Run.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> Detect(string section, out string log)
        {
            string output = Path.Combine(dir, "out.xml");
            Assert.Equal(0, Support.Run(Path.Combine(host, "Detector.exe"), output + (section == null ? "" : " " + section), env, out _, dir));
            log = File.ReadAllText(Path.Combine(dir, "Detector.log"));
            return Read(output);
        }

        [Fact]
        public void FullDetectionHasEveryHandlersSection()
        {
            var table = Detect(null, out _);
            Assert.Equal("19.00", table["Applications"]["7-Zip"]);
            Assert.Equal("SRV01", table["Environment"]["COMPUTERNAME"]);
            Assert.Equal("Xeon Gold", table["HW"]["Processor Name"]);
            Assert.Equal("Model 85", table["HW"]["Version"]);
            // TotalVisibleMemorySize 8388608 divided by 1024 gives 8192.
            Assert.Equal("8192", table["HW"]["Total Physical Memory"]);
            Assert.Equal("1", table["Disk"]["Number of Disks"]);
            // Each logical disk gets a section named by its drive letter without the colon, so
            // "C:" gives "C".
            Assert.Equal("NTFS", table["C"]["File System"]);
            Assert.Equal("Enabled", table["WindowsComponents"]["IIS-WebServer"]);
            Assert.Equal("SRV01", table["Network"]["Computer Name"]);
            Assert.Equal("Ethernet0", table["NIC1"]["Connection Name"]);
            // The second IPAddress item is reported under IPAddress1.
            Assert.Equal("fe80::1", table["NIC1"]["IPAddress1"]);
            // An IP-enabled adapter with DHCPEnabled false makes this flag True.
            Assert.Equal("True", table["Network"]["Active NIC with Static IP"]);
            Assert.Equal("Started", table["Services"]["Spooler"]);
            // The path C:\ appears as C__ in the section name. The trustee SID resolves to the
            // AccountName from Win32_SID, and the access mask maps to Full_Control.
            Assert.Equal("Full_Control", table["Access_rights_C__"]["Administrators"]);
            Assert.True(table.ContainsKey("ExecutionGUID"));
        }

        [Fact]
        public void SingleSectionByHandlerName()
        {
            var table = Detect("Services", out _);
            Assert.Equal("Auto", table["Services"]["Spooler Start Mode"]);
            // A single-section run yields only that section, without the ExecutionGUID section a
            // full run adds.
            Assert.Equal(new[] { "Services" }, table.Keys.ToArray());
        }

        [Fact]
        public void MsiProductsFeaturesAndPatches()
        {
            string product = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{90150000-0011-0000-0000-0000000FF1CE}";
            Support.SetRegistry(Path.Combine(dir, "reg"), product, "DisplayName", "Office", "DisplayVersion", "15.0.4569.1506", "WindowsInstaller", 1,
                "Features", new[] { "Word", "Clipart:2" }, "Patches", new[] { "{11111111-2222-3333-4444-555555555555}|KB1|1|1", "{66666666-2222-3333-4444-555555555555}|KB0|2|0" });
            var applications = Detect("Applications", out _)["Applications"];
            // A feature without a state suffix is reported as Yes, while "Clipart:2" is left out.
            Assert.Equal("Yes", applications["{90150000-0011-0000-0000-0000000FF1CE} Word"]);
            Assert.False(applications.ContainsKey("{90150000-0011-0000-0000-0000000FF1CE} Clipart"));
            // The patch whose last field is 1 is listed under its name with the product's version.
            // It is also listed as "<display name> - Patch 1" with that version's last part, 1506.
            // The patch ending in 0 is left out.
            Assert.Equal("15.0.4569.1506", applications["KB1"]);
            Assert.Equal("1506", applications["Office - Patch 1"]);
            Assert.False(applications.ContainsKey("KB0"));
        }

        [Fact]
        public void AccountChecksLogTheAccountOn()
        {
            using (var accounts = new Accounts())
            {
                // A world-writable folder. Beside it, dir keeps its default permissions, which the
                // test account is expected not to have.
                string open = Path.Combine(dir, "open");
                Directory.CreateDirectory(open);
                System.Diagnostics.Process.Start("chmod", "777 " + open).WaitForExit();
                string output = Path.Combine(dir, "check.xml");
                // Each pair holds the arguments after the output path and the single value
                // expected back. A wrong password gives false rather than a failed run. For
                // /permission, the admin account gets true with "true", and the plain user gets
                // true only with "false".
                foreach (var check in new[] { new[] { "/folderaccess " + accounts.User + " " + Accounts.Password + " " + open, "true" },
                    new[] { "/folderaccess " + accounts.User + " " + Accounts.Password + " " + dir, "false" },
                    new[] { "/folderaccess " + accounts.User + " wrong " + open, "false" },
                    new[] { "/permission " + accounts.Admin + " " + Accounts.Password + " 2 true", "true" },
                    new[] { "/permission " + accounts.User + " " + Accounts.Password + " 2 true", "false" },
                    new[] { "/permission " + accounts.User + " " + Accounts.Password + " 2 false", "true" } })
                {
                    // The output file is reused, so each check reads the single section and value
                    // of the latest run.
                    Assert.Equal(0, Support.Run(Path.Combine(host, "Detector.exe"), output + " " + check[0], env, out _, dir));
                    Assert.Equal(check[1], Read(output).Values.Single().Values.Single());
                }
            }
        }

        [Fact]
        public void FailingHandlerIsLoggedAndOthersRun()
        {
            // With msi.dll gone only the Applications handler fails. The log names its full type,
            // and the other sections are still written.
            File.Delete(Path.Combine(dir, "win", "system32", "msi.dll"));
            var table = Detect(null, out string log);
            Assert.Contains("DetectorLibrary.DetectorHandlers.Applications could not create full table", log);
            Assert.False(table.ContainsKey("Applications"));
            Assert.Equal("Started", table["Services"]["Spooler"]);
            Assert.Equal("Xeon Gold", table["HW"]["Processor Name"]);
        }
    }
}
