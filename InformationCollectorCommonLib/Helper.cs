using System;
using System.Runtime.InteropServices;

namespace InformationCollectorCommonLib.Common
{
    /// <summary>Exit codes of the collector.</summary>
    public enum ExitCodesEnum
    {
        GeneralFailure = 1,
        OperationFailed = 2
    }

    /// <summary>The Windows sign-in calls the collector impersonates with, and the impersonation state.</summary>
    public static class Helper
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        static IntPtr impersonationToken;

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
            int ImpersonationLevel, int TokenType, ref IntPtr phNewToken);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>True while the process runs as the impersonated account.</summary>
        public static bool IsImpersonated { get; set; }

        /// <summary>Keeps the token of the account now impersonated.</summary>
        public static void ImpersonationInit(ref IntPtr token)
        {
            impersonationToken = token;
        }
    }
}
