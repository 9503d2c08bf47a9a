/*
 * Logs on as the given Windows user, duplicates the logon token into a primary token, and
 * impersonates it. The impersonation stays in effect after IsValid returns, so later work on the
 * thread runs as that user. Helper supplies the native calls and records the duplicated token and
 * the impersonated state through ImpersonationInit and IsImpersonated. Ending the impersonation
 * waits until Dispose, which calls Undo and then closes the logon and duplicated token handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DatabaseInstallValidator.ArgumentTypes;
using DatabaseInstallValidator.Common;
using DatabaseInstallValidator.Interfaces;

namespace DatabaseInstallValidator.Tests
{
    public class ImpersonationTest : TestBase
    {
        #region Data memebers

        private ImpersonationDetailArgs ImpersonationDetails = null;
        private WindowsImpersonationContext impersonatedUser = null;
        private IntPtr token = IntPtr.Zero;
        private IntPtr tokenDuplication = IntPtr.Zero;
        /// <summary>
        /// Zero means try an interactive logon and then logon type 5; any other value is passed to
        /// LogonUser unchanged.
        /// </summary>
        private int m_logonType;

        #endregion

        #region Constructors

        /// <summary>
        /// Without details, IsValid only reports the input-parameter error and returns false.
        /// </summary>
        public ImpersonationTest(int logonType)
        {
            m_logonType = logonType;
            CanContinue = false;
        }

        public ImpersonationTest(ImpersonationDetailArgs args, int logonType)
        {
            ImpersonationDetails = args;
            m_logonType = logonType;
        }

        #endregion

        #region Abstract class implementation

        public override bool IsValid()
        {
            var isValid = true;

            if (ImpersonationDetails == null ||
                (ImpersonationDetails == TestArgs.Empty))
            {
                MessageCollector.Instance.
                    Add(SeverityType.Critical, "Incorrect specification of input parameters. Class: {0}", typeof(ImpersonationTest).Name);
                return false;
            }            

            // A null domain or user passes these checks; only an empty string is rejected. All
            // checks run, so several messages can be logged before the method returns false.
            if (ImpersonationDetails.Domain != null && ImpersonationDetails.Domain.Length == 0)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Invalide Domain Name was specified");
                isValid = false;
            }
            if (ImpersonationDetails.User != null && ImpersonationDetails.User.Length == 0)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Invalide User Name was specified");
                isValid = false;
            }
  
            // A password is required only when both domain and user are given.
            if (ImpersonationDetails.Domain != null && ImpersonationDetails.User != null && ImpersonationDetails.Password == null)
            {
                MessageCollector.Instance.Add(SeverityType.Critical, "Password was not specified");
                isValid = false;
            }

            if (isValid)
            {
                MessageCollector.Instance.Add(SeverityType.Informational, "Impersonating to ({0}\\{1}) type = {2}", ImpersonationDetails.Domain, ImpersonationDetails.User, m_logonType);

                try
                {
                    // Example: with type 0, a failed interactive logon is retried once with type 5
                    // before the result is checked.
                    if (m_logonType == 0)
                    {
                        isValid = Helper.LogonUser(
                            ImpersonationDetails.User,
                            ImpersonationDetails.Domain,
                            Helper.ConvertToUnsecureString(ImpersonationDetails.Password),
                            Helper.LOGON32_LOGON_INTERACTIVE,
                            Helper.LOGON32_PROVIDER_DEFAULT, out token);

                        if (!isValid)
                        {
                            isValid = Helper.LogonUser(
                                ImpersonationDetails.User,
                                ImpersonationDetails.Domain,
                                Helper.ConvertToUnsecureString(ImpersonationDetails.Password),
                                5,
                                Helper.LOGON32_PROVIDER_DEFAULT, out token);
                        }
                    }
                    else
                    {
                        isValid = Helper.LogonUser(
                            ImpersonationDetails.User,
                            ImpersonationDetails.Domain,
                            Helper.ConvertToUnsecureString(ImpersonationDetails.Password),
                            m_logonType,
                            Helper.LOGON32_PROVIDER_DEFAULT, out token);
                    }

                    if (!isValid)
                    {
                        // Read right after the failed LogonUser so the code belongs to that call;
                        // the exception is caught below and logged.
                        var err = Marshal.GetLastWin32Error();

                        throw new System.Security.SecurityException("Incorrect User Name or Password. Error code: " + err);
                    }

                    // nLength must hold the structure's own size, measured on the struct just
                    // created.
                    Helper.SECURITY_ATTRIBUTES tokenAttributes = new Helper.SECURITY_ATTRIBUTES();
                    tokenAttributes.bInheritHandle = true;
                    tokenAttributes.nLength = (uint)Marshal.SizeOf(tokenAttributes);
                    tokenAttributes.lpSecurityDescriptor = IntPtr.Zero;

                    if (Helper.DuplicateTokenEx(
                       token,
                       Helper.GENERIC_ALL_ACCESS,
                       ref tokenAttributes,
                       (int)Helper.SECURITY_IMPERSONATION_LEVEL.Impersonation,
                       (int)Helper.TOKEN_TYPE.TokenPrimary,
                       ref tokenDuplication))
                    {
                        // Impersonate changes the identity of the calling thread; the returned
                        // context is kept for Dispose to undo.
                        WindowsIdentity tempWindowsIdentity = new WindowsIdentity(tokenDuplication);
                        impersonatedUser = tempWindowsIdentity.Impersonate();
                        Helper.ImpersonationInit(ref tokenDuplication);
                        Helper.IsImpersonated = true;
                    }
                    else
                    {
                        // The error is read before CloseHandle can overwrite it. Only the logon
                        // token is closed here, and cleared so that Dispose does not close it
                        // again; a zero duplicate handle needs no close.
                        var err = Marshal.GetLastWin32Error();
                        if (token != IntPtr.Zero)
                        {
                            Helper.CloseHandle(token);
                            token = IntPtr.Zero;
                        }

                        throw new Win32Exception(string.Format("Token duplication failed with error code: {0}", err));
                    }
                }
                catch (Exception e)
                {
                    // The password is never written out; user and domain are included so the
                    // failure can be matched to the input.
                    MessageCollector.Instance.
                        Add(SeverityType.Critical, "{0}\nUser Name: {1}\nDomain: {2}\nPassword: *********", e.Message, ImpersonationDetails.User, ImpersonationDetails.Domain);
                    isValid = false;
                }
            }

            return isValid;
        }

        #endregion

        public override void Register(ref System.Collections.Generic.List<IValidate> tests)
        {
            if (tests != null)
            {
                tests.Add(this);
            }
        }

        /// <summary>
        /// Undo runs before the handles are closed. Each handle is closed only when non-zero, so
        /// the logon token already cleared on the duplication-failure path is not closed again.
        /// </summary>
        public override void Dispose()
        {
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
