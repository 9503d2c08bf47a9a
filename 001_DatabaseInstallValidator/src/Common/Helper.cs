/*
 * Wraps the Windows sign-in API for the validator. LogonUser yields a token for an account,
 * DuplicateTokenEx can copy a token with a chosen impersonation level and token type, and
 * CloseHandle releases a handle. ImpersonationInit keeps a token in a single static field for the
 * whole process, next to the static IsImpersonated flag. SetPassword and ConvertToUnsecureString
 * move a password between plain text and a read-only SecureString, and null passes through both
 * unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DatabaseInstallValidator.Common
{
    /// <summary>Password handling, the Windows sign-in calls and the impersonation state of the validator.</summary>
    public class Helper
    {
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        public const int LOGON32_PROVIDER_DEFAULT = 0;
        public const uint GENERIC_ALL_ACCESS = 0x10000000;

        /// <summary>
        /// Cast to int for the ImpersonationLevel argument; declaration order gives Anonymous 0
        /// through Delegation 3.
        /// </summary>
        public enum SECURITY_IMPERSONATION_LEVEL
        {
            Anonymous,
            Identification,
            Impersonation,
            Delegation
        }

        /// <summary>
        /// TokenPrimary starts at 1, so TokenImpersonation is 2 when cast to int for TokenType.
        /// </summary>
        public enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// Sequential layout keeps this field order when the struct is marshalled by ref; nLength
        /// carries the struct's size in bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Static, so every caller in the process shares one token; each ImpersonationInit call
        /// replaces the previous one.
        /// </summary>
        static IntPtr impersonationToken;

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
            int ImpersonationLevel, int TokenType, ref IntPtr phNewToken);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>True while the validator runs as the impersonated account.</summary>
        public static bool IsImpersonated { get; set; }

        /// <summary>Keeps the token of the account now impersonated.</summary>
        public static void ImpersonationInit(ref IntPtr token)
        {
            impersonationToken = token;
        }

        /// <summary>The password as a read-only SecureString; null stays null.</summary>
        public static SecureString SetPassword(string password)
        {
            if (password == null)
                return null;
            SecureString secure = new SecureString();
            foreach (char c in password)
                secure.AppendChar(c);
            // After MakeReadOnly, any further AppendChar throws InvalidOperationException.
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>The plain text of a SecureString; null stays null.</summary>
        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
                return null;
            // The unmanaged plain-text copy is zeroed and freed in finally, even when
            // PtrToStringUni throws.
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }
}
