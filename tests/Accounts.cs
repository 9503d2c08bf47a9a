/*
 * Creates two throwaway local accounts with shell commands when constructed and deletes them again
 * on Dispose, so callers hold it in a using block. Eight hex digits from fresh GUIDs keep the
 * names of separate runs apart, and both accounts share the fixed Password.
 */
using System;
using System.Diagnostics;

namespace Tests
{
    /// <summary>Two accounts of this machine made for a test (needs root): one in group root, one not.</summary>
    sealed class Accounts : IDisposable
    {
        public readonly string Admin = "dta" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string User = "dtu" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public const string Password = "Pa55-word";

        public Accounts()
        {
            // -M skips home directories. The && chain stops at the first failing command, and
            // printf feeds both name:password lines to chpasswd in one call.
            Shell(string.Format("useradd -M -G root {0} && useradd -M {1} && printf '{0}:{2}\\n{1}:{2}\\n' | chpasswd", Admin, User, Password));
        }

        static void Shell(string command)
        {
            // The command is wrapped in double quotes for sh -c, so it must not itself contain
            // double quotes; any nonzero exit throws.
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(command + " failed");
            }
        }

        public void Dispose()
        {
            // The commands are joined with ; so the second userdel still runs when the first
            // fails, and only the last one's exit code decides whether this throws.
            Shell(string.Format("userdel {0}; userdel {1}", Admin, User));
        }
    }
}
