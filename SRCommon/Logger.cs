using System;
using System.Diagnostics;

namespace SRCommon
{
    /// <summary>
    /// Writes time-stamped log lines to the trace listeners of the running program (its .config
    /// chooses where they go).
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message) { Write("DEBUG", message, null); }
        public static void Info(string message) { Write("INFO", message, null); }
        public static void Warn(string message) { Write("WARN", message, null); }
        public static void Warn(string message, Exception ex) { Write("WARN", message, ex); }
        public static void Error(string message) { Write("ERROR", message, null); }
        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        static void Write(string level, string message, Exception ex)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, message, ex == null ? string.Empty : " " + ex));
            Trace.Flush();
        }
    }
}
