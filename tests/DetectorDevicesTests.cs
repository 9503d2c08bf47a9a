/*
 * Runs the device detector executable against this machine's SSH server and checks its exit codes
 * and the current.xml table it leaves in the host directory. Accounts supplies a temporary account
 * to sign in with. The success case compares table values with facts read directly from this
 * machine: host name, kernel release from /proc, processor count and the root partition. That
 * means it needs a Linux host running an SSH server. The failure case expects exit code 9 for a
 * rejected password, for missing arguments and for script output that is no table.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>002 against this machine's SSH server (127.0.0.1), signing in as an account the test makes.</summary>
    public class DetectorDevicesTests
    {
        [Fact]
        public void DetectsDeviceOverSsh()
        {
            string host = Support.Host(Support.TempDir());
            using (var accounts = new Accounts())
            {
                // Arguments are host, user, password, an execution GUID and /rm. The GUID comes
                // back as the ExecutionGUID value, and 0 means success.
                Assert.Equal(0, Support.Run(Path.Combine(host, "DetectorDevices.exe"), "127.0.0.1 " + accounts.User + " " + Accounts.Password + " 0f8fad5b-d9cb-469f-a165-70867728950e /rm",
                    new Dictionary<string, string>(), out _));
                // The remote side is this same machine, so the working folder that /rm should
                // remove can be checked locally.
                Assert.False(Directory.Exists("/tmp/detection_zone"));
            }
            var table = DetectorTests.Read(Path.Combine(host, "current.xml"));
            Assert.Equal(System.Net.Dns.GetHostName(), table["Network"]["Computer Name"]);
            Assert.Equal(File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), table["OS"]["Kernel"]);
            Assert.Equal(System.Environment.ProcessorCount.ToString(), table["HW"]["Logical CPU's"]);
            // The root partition appears in the semicolon-separated drive list as "/;".
            Assert.Contains("/;", table["Disk"]["Partition Drives"]);
            Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", table["ExecutionGUID"]["ExecutionGUID"]);
        }

        [Fact]
        public void WrongPasswordOrTooFewArguments()
        {
            using (var accounts = new Accounts())
            {
                // A wrong password and a call that stops after the user name both give 9.
                Assert.Equal(9, Support.Run("DetectorDevices.exe", "127.0.0.1 " + accounts.User + " wrong g", new Dictionary<string, string>(), out _));
                Assert.Equal(9, Support.Run("DetectorDevices.exe", "127.0.0.1 " + accounts.User, new Dictionary<string, string>(), out _));
                // Output that is no table fails the run and stays in the results file.
                string host = Support.Host(Support.TempDir());
                // Replacing detector.sh in the host directory makes the run print plain text
                // instead of a table.
                File.WriteAllText(Path.Combine(host, "detector.sh"), "#!/bin/sh\necho not a table\n");
                Assert.Equal(9, Support.Run(Path.Combine(host, "DetectorDevices.exe"), "127.0.0.1 " + accounts.User + " " + Accounts.Password + " g /rm",
                    new Dictionary<string, string>(), out _));
                Assert.Equal("not a table", File.ReadAllText(Path.Combine(host, "current.xml")).Trim());
            }
        }
    }
}
