/*
 * Logs on as the user in an ImpersonationDetailArgs with a chosen logon type, duplicates the
 * resulting token and impersonates it on the current thread, keeping both token handles and the
 * impersonation context in fields. Dispose reverts that impersonation and closes whichever handles
 * are non-zero, so GetImpersonation has to succeed before Dispose has anything to undo.
 * Validation, logon and duplication failures are logged to MessageCollector and reported as a
 * false return rather than thrown to the caller.
 */
using InformationCollectorCommonLib.ArgumentTypes;
using InformationCollectorCommonLib.Common;
using DatabaseInstallValidator;
using System;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;



using ComponentHelper = InformationCollectorCommonLib.Common.Helper;
namespace InformationCollectorExecutable.Modules
{
    public class ImpersonationModule
    {
        /// <summary>
        /// Left null by the first two constructors, which makes GetImpersonation log an error and
        /// return false.
        /// </summary>
        private ImpersonationDetailArgs ImpersonationDetails;
        private WindowsImpersonationContext impersonatedUser;

        private IntPtr token = IntPtr.Zero;
        private IntPtr tokenDuplication = IntPtr.Zero;
        private int m_logonType;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ImpersonationModule()
        {
            m_logonType = 5;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="logonType">logon type</param>
        public ImpersonationModule(int logonType)
        {
            m_logonType = logonType;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="args">Impersonation Detail Object</param>
        public ImpersonationModule(ImpersonationDetailArgs args, int logonType)
        {
            ImpersonationDetails = args;
            m_logonType = logonType;
        }

        /// <summary>
        /// This method logs on as the specified user and impersonates it
        /// </summary>
        public bool GetImpersonation()
        {
            bool dWback = true;
            if (ImpersonationDetails == null)
            {
                MessageCollector.Instance.Add(SeverityType.FailureAudit, "Incorrect specification of input parameters. Class: {0}", typeof(ImpersonationModule).Name);
                return false;
            }
            // Empty strings are rejected, but a null Domain or User passes these checks; a
            // password is required only when both Domain and User are non-null. All checks run
            // before returning, so each problem is logged.
            if (ImpersonationDetails.Domain != null && ImpersonationDetails.Domain.Length == 0)
            {
                MessageCollector.Instance.Add(SeverityType.FailureAudit, "Invalide Domain Name was specified");
                dWback = false;
            }
            if (ImpersonationDetails.User != null && ImpersonationDetails.User.Length == 0)
            {
                MessageCollector.Instance.Add(SeverityType.FailureAudit, "Invalide User Name was specified");
                dWback = false;
            }
            if (ImpersonationDetails.Domain != null && ImpersonationDetails.User != null && ImpersonationDetails.Password == null)
            {
                MessageCollector.Instance.Add(SeverityType.FailureAudit, "Password was not specified");
                dWback = false;
            }
            if (dWback)
            {
                MessageCollector.Instance.Add(SeverityType.Info, "Impersonating to ({0}\\{1}) type = {2}", ImpersonationDetails.Domain, ImpersonationDetails.User, this.m_logonType);

                try
                {
                    // A false return has its Win32 error code taken from GetLastWin32Error into a
                    // SecurityException, which the catch below turns into a false result.
                    dWback = Helper.LogonUser(ImpersonationDetails.User, ImpersonationDetails.Domain, ImpersonationDetails.Password, this.m_logonType, 0, ref token);
                    if (!dWback)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        throw new SecurityException("Incorrect User Name or Password. Error code: " + lastError);
                    }

                    // The attributes request an inheritable handle with no security descriptor;
                    // nLength must carry the structure's marshalled size.
                    Helper.SECURITY_ATTRIBUTES securityAttributes = new Helper.SECURITY_ATTRIBUTES();
                    securityAttributes.bInheritHandle = true;
                    securityAttributes.nLength = (uint)Marshal.SizeOf(securityAttributes);
                    securityAttributes.lpSecurityDescriptor = new IntPtr(0);

                    if (Helper.DuplicateTokenEx(token, 0x10000000u, ref securityAttributes, 2, 1, ref tokenDuplication))
                    {
                        // The identity object is disposed right after Impersonate, but the
                        // returned context stays in impersonatedUser so Dispose can undo it; the
                        // duplicated token is then passed to Helper and its IsImpersonated flag is
                        // set.
                        using (WindowsIdentity windowsIdentity = new WindowsIdentity(tokenDuplication))
                        {
                            impersonatedUser = windowsIdentity.Impersonate();
                        }
                        Helper.ImpersonationInit(ref tokenDuplication);
                        Helper.IsImpersonated = true;
                    }
                    else
                    {
                        // The original token is closed and zeroed here so Dispose will not close
                        // it a second time.
                        int lastError = Marshal.GetLastWin32Error();
                        if (!token.Equals(IntPtr.Zero))
                        {
                            Helper.CloseHandle(token);
                            token = IntPtr.Zero;
                        }
                        throw new Win32Exception(String.Format("Token duplication failed with error code: {0}", lastError));
                    }
                }
                catch (Exception ex)
                {
                    // The user and domain are logged with the failure message while the password
                    // is shown only as asterisks.
                    MessageCollector.Instance.Add(SeverityType.FailureAudit, "{0}\nUser Name: {1}\n Domain: {2}\n Password: *********", ex.Message, ImpersonationDetails.User, ImpersonationDetails.Domain);
                    dWback = false;
                }
            }
            return dWback;
        }

        /// <summary>
        /// Ends the impersonation
        /// </summary>
        public void Dispose()
        {
            // Undo runs before the token handles are closed; impersonatedUser is set to null so a
            // later Dispose skips Undo.
            if (impersonatedUser != null)
            {
                impersonatedUser.Undo();
                impersonatedUser = null;
            }
            if (!token.Equals(IntPtr.Zero))
                Helper.CloseHandle(token);
            if (!tokenDuplication.Equals(IntPtr.Zero))
                Helper.CloseHandle(tokenDuplication);
        }
    }
}
