using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace SRCommon
{
    public static class CommonUtils
    {
        static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>A value under HKEY_LOCAL_MACHINE, or null when the key or the value is missing.</summary>
        public static object GetRegValue(string key, string name)
        {
            return GetRegValue(HKEY_LOCAL_MACHINE, key, name, Is64BitOperationSystem());
        }

        public static object GetRegValue(string key, string name, object defaultValue, bool is64Bit)
        {
            return GetRegValue(HKEY_LOCAL_MACHINE, key, name, is64Bit) ?? defaultValue;
        }

        /// <summary>
        /// A value under a predefined root key handle (HKEY_LOCAL_MACHINE and so on), read in the
        /// 64-bit or the 32-bit view. A multi-string value comes back as string[].
        /// </summary>
        public static object GetRegValue(IntPtr rootKey, string key, string name, bool is64Bit)
        {
            RegistryHive hive = (RegistryHive)unchecked((int)rootKey.ToInt64());
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, is64Bit ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey subKey = root.OpenSubKey(key))
            {
                return subKey == null ? null : subKey.GetValue(name);
            }
        }

        public static bool Is64BitOperationSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True when newVersion is later than currentVersion, or equal to it when allowEqual is set.
        /// Versions that are not dotted numbers are compared as text.
        /// </summary>
        public static bool CompareVersions(string currentVersion, string newVersion, bool allowEqual)
        {
            Version current, latest;
            int compare = Version.TryParse(currentVersion, out current) && Version.TryParse(newVersion, out latest)
                ? latest.CompareTo(current)
                : string.CompareOrdinal(newVersion, currentVersion);
            return compare > 0 || (allowEqual && compare == 0);
        }

        /// <summary>Logs the account on and, as that account, lists the folder and writes a file in it.</summary>
        public static bool CheckFolderAccess(string userName, string password, string folderPath)
        {
            return AsUser(userName, password, LOGON32_LOGON_INTERACTIVE, identity =>
            {
                Directory.GetFileSystemEntries(folderPath);
                string probe = Path.Combine(folderPath, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            });
        }

        /// <summary>
        /// Logs the account on with the given logon type and, when isAdmin is "true", checks that it
        /// is a local administrator.
        /// </summary>
        public static bool CheckAdministrationAndLogOnPermissionsForUser(string userName, string password, string logonType, string isAdmin)
        {
            return AsUser(userName, password, int.Parse(logonType), identity =>
                !string.Equals(isAdmin, "true", StringComparison.OrdinalIgnoreCase) ||
                new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator));
        }

        static bool AsUser(string userName, string password, int logonType, Func<WindowsIdentity, bool> check)
        {
            string domain = ".";
            int slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                domain = userName.Substring(0, slash);
                userName = userName.Substring(slash + 1);
            }
            IntPtr token;
            if (!LogonUser(userName, domain, password, logonType, LOGON32_PROVIDER_DEFAULT, out token))
            {
                Logger.Warn(string.Format("Logon of {0}\\{1} failed with error {2}", domain, userName, Marshal.GetLastWin32Error()));
                return false;
            }
            try
            {
                using (WindowsIdentity identity = new WindowsIdentity(token))
                using (identity.Impersonate())
                {
                    Logger.Info("Checking as " + WindowsIdentity.GetCurrent().Name);
                    return check(identity);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
