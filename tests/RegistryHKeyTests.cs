/*
 * Writes two uninstall entries into a file-based registry, one under the plain Uninstall key and
 * one under Wow6432Node. It then points MONO_REGISTRY_PATH at that store and checks that
 * BundleUtils.IsComponentAlreadyInstalled finds a component in either location and returns null
 * for an unknown product code.
 */
using System;
using System.IO;
using Syravex.Impact360.HFR_Common;
using Xunit;

namespace Tests
{
    public class RegistryHKeyTests
    {
        [Fact]
        public void IsComponentAlreadyInstalledReadsUninstallEntry()
        {
            string registry = Path.Combine(Support.TempDir(), "reg");
            Support.SetRegistry(registry, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ABCDEF00-1111-2222-3333-444444444444}",
                "DisplayName", "Recorder", "DisplayVersion", "15.2.1.7", "Publisher", "Syravex");
            Support.SetRegistry(registry, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{32323232-1111-2222-3333-444444444444}",
                "DisplayName", "Viewer");
            // The native registry stand-in reads the store named by this process's MONO_REGISTRY_PATH.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            try
            {
                InstalledComponent installed = BundleUtils.IsComponentAlreadyInstalled("{ABCDEF00-1111-2222-3333-444444444444}");
                Assert.Equal("15.2.1.7", installed.Version);
                Assert.Equal("Recorder", installed.DisplayName);
                Assert.Equal("Syravex", installed.Publisher);
                // This entry has only DisplayName, so the lookup must succeed under Wow6432Node
                // without version or publisher values.
                Assert.Equal("Viewer", BundleUtils.IsComponentAlreadyInstalled("{32323232-1111-2222-3333-444444444444}").DisplayName);
                Assert.Null(BundleUtils.IsComponentAlreadyInstalled("{00000000-0000-0000-0000-000000000000}"));
            }
            finally
            {
                // Cleared in finally so that later tests in the same process do not read this
                // store.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
            }
        }
    }
}
