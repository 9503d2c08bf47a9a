/*
 * Writes log lines to standard output at three levels; the public methods only pick the level word
 * passed to the shared formatter.
 */
using System;

namespace Syravex.Impact360.SRValidator.Common
{
    /// <summary>Writes the validators' log lines to the standard output of the host.</summary>
    public static class Utils
    {
        public static void WriteInfo(string source, string message)
        {
            Write("INFO", source, message);
        }

        public static void WriteWarn(string source, string message)
        {
            Write("WARN", source, message);
        }

        public static void WriteError(string source, string message)
        {
            Write("ERROR", source, message);
        }

        static void Write(string level, string source, string message)
        {
            // Local time to the second, then the level, the source in brackets and the message.
            Console.Out.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}", DateTime.Now, level, source, message);
        }
    }
}
