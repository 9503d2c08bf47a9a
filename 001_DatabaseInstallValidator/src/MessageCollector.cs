using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DatabaseInstallValidator
{
    /// <summary>
    /// class collects all messages produced while tests. Supports lazy initialization. All messages could be written in console or log file.
    /// </summary>
    public class MessageCollector : IEnumerable
    {
        /// <summary>
        /// Singleton implementation using the Nested class. Lazy initialization with reliability ensured.
        /// </summary>
        private class Nested
        {
            /// <summary>
            /// Static fields of the nested class are initialized on first access to Instance, and
            /// the runtime makes that initialization thread-safe.
            /// </summary>
            internal static readonly MessageCollector Instance = new MessageCollector();
        };

        /// <summary>
        /// List of messages read.
        /// </summary>
        private readonly List<String> msgList;

        /// <summary>
        /// Default constructor
        /// </summary>
        private MessageCollector()
        {
            msgList = new List<string>();
        }

        /// <summary>
        /// Lazy initialization of MessageCollector.
        /// </summary>
        public static MessageCollector Instance
        {
            get
            {
                return Nested.Instance;
            }
        }

        /// <summary>
        /// Add message to the list with given severity
        /// </summary>
        /// <param name="severity"> severity of the message</param>
        /// <param name="Message"> input message </param>
        /// <param name="args">Optional array of arguments.</param>
        public void Add(SeverityType severity, string Message, params object[] args)
        {
            // Null or empty messages are dropped without a trace.
            if (string.IsNullOrEmpty(Message))
                return;

            // Formatting happens only when arguments are passed, so a message with literal braces
            // and no arguments does not throw.
            if (args != null && args.Length > 0)
                Message = string.Format(Message, args);

            // Each line has a local timestamp with milliseconds and the severity name, e.g.
            // "03/14/21 09:05:01.250 Critical: text".
            msgList.Add(string.Format("{0} {1}: {2}", DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff"), severity, Message));
        }

        /// <summary>
        /// Resturns enumerator of all messages
        /// </summary>
        /// <returns>Enumrator</returns>
        public IEnumerator GetEnumerator()
        {
            return msgList.GetEnumerator();
        }

        /// <summary>
        /// Clear message list.
        /// </summary>
        public void ClearMessages()
        {
            msgList.Clear();
        }

        /// <summary>
        /// Returns messages
        /// </summary>
        /// <returns>list of messages</returns>
        public string[] GetMessages()
        {
            return msgList.ToArray();
        }

        /// <summary>
        /// Returns ammount of messages
        /// </summary>
        public int Count
        {
            get
            {
                return msgList.Count;
            }
        }

        /// <summary>
        /// Write all messages to the textwriter
        /// </summary>
        /// <param name="textWriter"></param>
        private void Print(TextWriter textWriter)
        {
            if ((msgList == null) || (textWriter == null))
                return;

            foreach (String msg in msgList)
            {
                textWriter.WriteLine(msg);
            }
        }

        /// <summary>
        /// Print all messages in console.
        /// </summary>
        public void Print()
        {
            Print(Console.Out);
        }

        /// <summary>
        /// Print all messages to the file by published location
        /// </summary>
        /// <param name="LogFileLocation">Path to the log file</param>
        public void Print(string LogFileLocation)
        {
            // The file is overwritten, not appended to. A null or empty path writes nothing at
            // all.
            if (!string.IsNullOrEmpty(LogFileLocation))
            {
                try
                {
                    using (StreamWriter wr = new StreamWriter(LogFileLocation, false))
                    {
                        Print(wr);
                    }
                }
                catch (Exception)
                {
                    // The failure message is added before the console fallback so that it shows up
                    // in the console output.
                    Instance.Add(SeverityType.Critical, "Can't access to the log file: \"{0}\"", LogFileLocation);
                    Print();
                }
            }
        }
    }
}
