/*
 * Checks that a domain account, given as three command-line arguments (domain, user name,
 * password), is a local administrator and can log on as a service, and writes each step to
 * AdminChecker.log beside the executable. Main runs the sequence. CreateLogonToken gets a network
 * logon token, GetTokenForImpersonation duplicates it so Main can impersonate the account and test
 * the Administrator role, and FreeToken closes both handles. A second, service-type logon then
 * tests the service logon right. Main catches both AdminException and general exceptions, so
 * neither kind propagates out of it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace LocalAdminChecker
{
    internal class AdminChecker
    {
        /// <summary>
        /// On success phToken receives a token handle that the caller must release with
        /// CloseHandle; SetLastError lets Marshal.GetLastWin32Error read the failure code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out IntPtr phToken);

        [DllImport("kernel32")]
        public extern static long CloseHandle(IntPtr hObject);

        /// <summary>
        /// The level passed below is 2, which is SecurityImpersonation, so the duplicate can back
        /// WindowsIdentity.Impersonate.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, out IntPtr DuplicateTokenHandle);

        static void Main(string[] args)
        {
            StreamWriter stream = null;
            try
            {
                var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var logPath = Path.Combine(location, "AdminChecker.log");
                // CreateText overwrites any earlier log, so each run leaves only its own output.
                stream = File.CreateText(logPath);
                stream.WriteLine("Starting AdminChecker at " + DateTime.Now.ToString());

                // sanity checking command line arguments
                if (args.Length != 3)
                {
                    // The expected order is domain, user name, password, matching
                    // CreateLogonToken's parameter order.
                    stream.WriteLine("ERROR: Invalid arguments for admin check");
                    return;
                }

                // Create main logon token for admin rights
                var token = IntPtr.Zero;
                // Both handles start at zero so the finally block can call FreeToken even when a
                // step fails before they are assigned.
                var tokenDup = IntPtr.Zero;
                try
                {
                    token = CreateLogonToken(args[0], args[1], args[2], false);
                    stream.WriteLine("Identity before impersonation: " + WindowsIdentity.GetCurrent().Name);

                    // now duplicate so we can impersonate
                    tokenDup = GetTokenForImpersonation(token);

                    // create an impersonation context to test for admin roles
                    var windowsIdentity = new WindowsIdentity(tokenDup);
                    var winImp = windowsIdentity.Impersonate();

                    stream.WriteLine("Identity after impersonation: " + WindowsIdentity.GetCurrent().Name);
                    // The principal wraps the logged-on account's token, so IsInRole tests that
                    // account's group membership rather than the running process's.
                    var windowsPrincipal = new WindowsPrincipal(windowsIdentity);
                    if (!windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        var ex = string.Format("The user {0} is not local administrator on {1}", windowsPrincipal.Identity.Name, Environment.MachineName);
                        stream.WriteLine(ex);
                        // Impersonation is undone before throwing so the finally blocks and outer
                        // handlers run under the original identity.
                        winImp.Undo();
                        throw new AdminException(ex);
                    }

                    // undo impersonation
                    winImp.Undo();

                    // check identity has been reset
                    stream.WriteLine("Impersonation complete, Identity after undo: " + WindowsIdentity.GetCurrent().Name);
                }
                finally
                {
                    FreeToken(token);
                    FreeToken(tokenDup);
                }
                // The handle is cleared so that if the service logon fails, the second finally
                // block sees zero rather than the already-closed network token.
                token = IntPtr.Zero;

                stream.WriteLine("IMSA is admin!!");

                // LogonUser to check if IMSA has rights to "logon as a service" on this box.
                // If it does not the method will fail
                try
                {
                    stream.WriteLine("Trying to create a service logon for IMSA");
                    // The service logon fails when the account lacks the right, and that failure
                    // surfaces as the exception caught below.
                    token = CreateLogonToken(args[0], args[1], args[2], true);
                    stream.WriteLine("IMSA has service logon rights!");
                }
                catch (Exception e)
                {
                    stream.WriteLine("ERROR: IMSA does not have service logon rights, cannot start installation!\n"
                        + "Set the IMSA account the 'Logon as a Service' rights on " + Environment.MachineName);
                    stream.WriteLine(e.ToString());
                    throw new AdminException("IMSA does not have service logon rights on " + Environment.MachineName);
                }
                finally
                {
                    FreeToken(token);
                }

                stream.WriteLine("SUCCESS");
            }
            catch (AdminException)
            {
                // do not rethrow as this will signal a failure to the installer
            }
            catch (Exception e)
            {
                // This handler catches failures other than AdminException, such as a rejected
                // logon from CreateLogonToken; stream is null if the log file could not be
                // created.
                stream?.WriteLine("ERROR: Administrative check failed.\n Please check the IMSA user details and ensure they are correct");
                stream?.WriteLine(e.ToString());
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        static IntPtr CreateLogonToken(string domain, string user, string password, bool serviceLogon)
        {
            // create a handle for the logon
            IntPtr token = IntPtr.Zero;

            // user is not in an impersonation so we require LogonUser
            bool res = false;
            if (serviceLogon)
            {
                // Logon type 5 is LOGON32_LOGON_SERVICE; provider 0 selects the default logon
                // provider.
                res = LogonUser(user, domain, password, 5, 0, out token);
            }
            else
            {
                // Logon type 3 is LOGON32_LOGON_NETWORK, which is enough to validate credentials
                // and build a token with group membership.
                res = LogonUser(user, domain, password, 3, 0, out token);
            }

            if (!res)
            {
                // The error code is read immediately, before any other call could replace the
                // thread's last Win32 error.
                var err = Marshal.GetLastWin32Error();
                throw new Exception("Incorrect User Name or Password. Error code: " + err.ToString());
            }

            return token;
        }

        static IntPtr GetTokenForImpersonation(IntPtr pOriginalToken)
        {
            IntPtr impTokenHandle = IntPtr.Zero;
            var res = DuplicateToken(pOriginalToken, 2, out impTokenHandle);
            if (!res)
            {
                var err = Marshal.GetLastWin32Error();
                throw new Exception("Failed during admin check at token stage, see logs for more information. Error code: " + err.ToString());
            }
            return impTokenHandle;
        }

        /// <summary>
        /// Zero handles are skipped, so this can be called on tokens that were never obtained.
        /// </summary>
        static void FreeToken(IntPtr pToken)
        {
            if (pToken != IntPtr.Zero)
                CloseHandle(pToken);
        }
    }

    /// <summary>
    /// Marks a check failure that Main has already logged, so the outer handler can catch it
    /// without writing a generic error.
    /// </summary>
    class AdminException : Exception
    {
        public AdminException(string msg)
            : base(msg)
        {
        }
    }
}
