/*
 * Runs the information-collector executable with a plug-in assembly and checks the XML report it
 * writes next to the log. The file also unit-tests ArgumentParser's binding of arguments to
 * members marked with AutoSetMember. Collect puts /LogPathLocation in the per-instance temp
 * directory. Report reads the report's Tests/Test elements keyed by Test_Name. The expected exit
 * codes are 0 for a finished run, even when the assembly lacks ExecuteValidation, 1 when
 * impersonation fails and 2 when no arguments are given.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DatabaseInstallValidator.Common;
using Xunit;

namespace Tests
{
    public class InformationCollectorTests
    {
        readonly string dir = Support.TempDir();
        readonly string plugin = Path.Combine(Support.Out, "CollectorPlugin.dll");

        int Collect(string args, out string output)
        {
            // The report is expected as run.xml beside run.log, together with one time-stamped
            // copy named run.xml_*.
            return Support.Run("InformationCollectorExecutable.exe", args + " /LogPathLocation=" + Path.Combine(dir, "run.log"), new Dictionary<string, string>(), out output);
        }

        Dictionary<string, XElement> Report(string name = "run.xml")
        {
            // ToDictionary throws if two entries share a Test_Name.
            return XElement.Load(Path.Combine(dir, name)).Element("Tests").Elements("Test").ToDictionary(t => (string)t.Element("Test_Name"));
        }

        [Fact]
        public void WritesReportAndTimeStampedCopy()
        {
            Assert.Equal(0, Collect("/AssemblyToLoad=" + plugin, out _));
            Assert.Equal("Success", (string)Report()["LOG_FOLDER_WRITABLE"].Element("Test_Execution"));
            Assert.Equal(dir, (string)Report()["LOG_FOLDER_WRITABLE"].Element("Test_Result"));
            string copy = Path.GetFileName(Directory.GetFiles(dir, "run.xml_*").Single());
            Assert.Equal("0", (string)Report(copy)["RUNNING_ACCOUNT"].Element("Test_Id"));
            Assert.Contains("executing method 'ExecuteValidation'", File.ReadAllText(Path.Combine(dir, "run.log")));
        }

        [Fact]
        public void RunsPluginAsImpersonatedAccount()
        {
            using (var accounts = new Accounts())
            {
                string impersonate = "/AssemblyToLoad=" + plugin + " /ShouldImpersonate=TRUE /Domain=. /User=" + accounts.User + " /Logon_Type=2 /Password=";
                Assert.Equal(0, Collect(impersonate + Accounts.Password, out _));
                Assert.Equal(accounts.User, (string)Report()["RUNNING_ACCOUNT"].Element("Test_Result"));
                // Running as the test account, the plug-in is expected to find the log folder not
                // writable.
                Assert.Equal("Failure", (string)Report()["LOG_FOLDER_WRITABLE"].Element("Test_Execution"));

                // A wrong password gives exit code 1, with the reason recorded under
                // OPENCONNECTION.
                Assert.Equal(1, Collect(impersonate + "wrong", out _));
                Assert.Equal("Impersonation failed for user", (string)Report()["OPENCONNECTION"].Element("Test_Reason"));
            }
        }

        [Fact]
        public void FailuresWithoutArgumentsOrValidation()
        {
            Assert.Equal(2, Support.Run("InformationCollectorExecutable.exe", "", new Dictionary<string, string>(), out string output));
            Assert.Contains("failed to parse args", output);

            // SRCommon.dll has no ExecuteValidation method. The run still exits 0 and records the
            // reason plus an ArgumentException in the report.
            Assert.Equal(0, Collect("/AssemblyToLoad=" + Path.Combine(Support.Out, "SRCommon.dll"), out _));
            Assert.Equal("didn't find 'ExecuteValidation' method at assembly: " + Path.Combine(Support.Out, "SRCommon.dll"),
                (string)Report()["EXCEPTION_MSG"].Element("Test_Reason"));
            Assert.Contains("System.ArgumentException", (string)Report()["EXCEPTION"].Element("Test_Reason"));
        }

        /// <summary>
        /// A name list gives the accepted argument names, and a bare attribute uses the member's
        /// own name, as count sets the protected Count. SwitchMeansFalse makes a bare switch set
        /// false, and a write-only property receives the value through its setter.
        /// </summary>
        class Target
        {
            [AutoSetMember(new[] { "NAME", "ALIAS" })]
            public string Name;
            [AutoSetMember]
            protected int Count;
            [AutoSetMember(new[] { "ON" })]
            public bool On;
            [AutoSetMember(new[] { "OFF" }, SwitchMeansFalse = true)]
            public bool Off = true;
            public string Secret;
            [AutoSetMember(new[] { "PASSWORD" })]
            public string Password { set { Secret = "set:" + value; } }
            public int Counted { get { return Count; } }
        }

        [Fact]
        public void ArgumentParserRules()
        {
            var named = new ArgumentParser(ArgumentFormats.NamedValue, true) { IgnoreCase = true };
            // IgnoreCase lets "name" match NAME. Only the first '=' separates name from value, so
            // "a=b" stays whole. UNKNOWN is tolerated because the parser was built with true.
            named.Parse(new[] { "name=a=b", "count=7", "ON", "OFF", "PASSWORD=p", "UNKNOWN=1" });
            var target = new Target();
            named.AutoSetMembers(target);
            Assert.Equal("a=b", target.Name);
            Assert.Equal(7, target.Counted);
            Assert.True(target.On);
            Assert.False(target.Off);
            Assert.Equal("set:p", target.Secret);

            var slash = new ArgumentParser(ArgumentFormats.Slash, true);
            // Without IgnoreCase "/name" binds nothing, so Name keeps the value given through
            // ALIAS, and "/ON=false" sets false explicitly. A slash-format parser throws on an
            // argument without the slash.
            slash.Parse(new[] { "/ALIAS=x", "/name=ignored", "/ON=false" });
            target = new Target();
            slash.AutoSetMembers(target);
            Assert.Equal("x", target.Name);
            Assert.False(target.On);
            Assert.Throws<System.ArgumentException>(() => slash.Parse(new[] { "NAME=x" }));

            var strict = new ArgumentParser(ArgumentFormats.NamedValue, false);
            strict.Parse(new[] { "NAME=x", "UNKNOWN=1" });
            // With unknown names disallowed, Parse accepts UNKNOWN and the error comes from
            // AutoSetMembers.
            Assert.Throws<System.ArgumentException>(() => strict.AutoSetMembers(new Target()));
        }
    }
}
