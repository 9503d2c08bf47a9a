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

    /// <summary>The validator's sign-in helper, with LogonUser taking the token by reference as the collector calls it.</summary>
    public class Helper : DatabaseInstallValidator.Common.Helper
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
    }
}
