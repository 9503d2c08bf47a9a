/*
 * Runs LocalAdminChecker.exe in a fresh temporary folder with a given account and password, then
 * reads the AdminChecker.log it writes there. The checks cover four cases: an admin account
 * succeeds, a plain account is reported as not a local administrator, a wrong password gives error
 * 1326, and a log that cannot be created still ends with exit code 0.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class LocalAdminCheckerTests
    {
        /// <summary>
        /// Each call copies the program and both native libraries into a new folder, so every run
        /// writes its own log. The log is read from the working directory passed to Run.
        /// </summary>
        static string Check(string user, string password)
        {
            string dir = Support.TempDir();
            foreach (string file in new[] { "LocalAdminChecker.exe", "libadvapi32.so", "libkernel32.so" })
                File.Copy(Path.Combine(Support.Out, file), Path.Combine(dir, file));
            // The arguments are a dot followed by user and password. The exit code is discarded,
            // so only the log decides the outcome.
            Support.Run(Path.Combine(dir, "LocalAdminChecker.exe"), ". " + user + " " + password, new Dictionary<string, string>(), out _, dir);
            return File.ReadAllText(Path.Combine(dir, "AdminChecker.log"));
        }

        [Fact]
        public void ChecksAdminUserAndPassword()
        {
            using (var accounts = new Accounts())
            {
                string admin = Check(accounts.Admin, Accounts.Password);
                Assert.Contains("Identity after impersonation: " + accounts.Admin, admin);
                Assert.Contains("IMSA is admin!!", admin);
                Assert.Contains("SUCCESS", admin);

                string user = Check(accounts.User, Accounts.Password);
                Assert.Contains("The user " + accounts.User + " is not local administrator", user);
                Assert.DoesNotContain("SUCCESS", user);

                Assert.Contains("Incorrect User Name or Password. Error code: 1326", Check(accounts.Admin, "wrong"));

                // A log that cannot be created ends the check without a crash.
                string dir = Support.TempDir();
                File.Copy(Path.Combine(Support.Out, "LocalAdminChecker.exe"), Path.Combine(dir, "LocalAdminChecker.exe"));
                // A directory with the log's file name takes that path, so the program cannot
                // create the file there.
                Directory.CreateDirectory(Path.Combine(dir, "AdminChecker.log"));
                Assert.Equal(0, Support.Run(Path.Combine(dir, "LocalAdminChecker.exe"), ". " + accounts.Admin + " " + Accounts.Password, new Dictionary<string, string>(), out _, dir));
            }
        }
    }
}
