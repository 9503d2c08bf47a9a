/*
 * Entry point: with no arguments it prints usage and exits with code 1. Otherwise it parses
 * KEY=value arguments case-insensitively, fills a MainModule from them, sets the exit code to the
 * RunTests result and writes out the collected messages.
 */
using DatabaseInstallValidator.Common;
using System;

namespace DatabaseInstallValidator
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                MainModule.PrintHeader();
                Environment.Exit(1);
            }

            ArgumentParser ap = new ArgumentParser(ArgumentFormats.NamedValue, true)
            {
                IgnoreCase = true,
                AssignSymbols = new char[] { '=' },
                AllowedPrefixes = null
            };

            ap.Parse(args);

            using (MainModule main = new MainModule())
            {
                ap.AutoSetMembers(main);
                Environment.ExitCode = main.RunTests();
                main.Print();

                MessageCollector.Instance.ClearMessages();
            }
        }
    }
}
