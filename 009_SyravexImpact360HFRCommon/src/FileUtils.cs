using System;
using System.IO;

namespace Syravex.Impact360.HFR_Common
{
    /// <summary>
    /// Where the installers' shared files lie: the package files that the installer copies to the
    /// temporary folder, the EM active roles under the product's software folder, and the Server
    /// Readiness folder under Program Files.
    /// </summary>
    public static class FileUtils
    {
        public static string TempCurrentPackageBundlePath
        {
            get { return Path.Combine(Path.GetTempPath(), "CurrentPackage", "BundleInfo.xml"); }
        }

        public static string TempBrandingInfoFile
        {
            get { return Path.Combine(Path.GetTempPath(), "CurrentPackage", "BrandingInfo.xml"); }
        }

        public static string ActiveRolesXml
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("IMPACT360SOFTWAREDIR") ?? string.Empty, "Conf", "ActiveRoles.xml"); }
        }

        public static string SR_Server_Readiness_Path()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty, "Server Readiness");
        }
    }
}
