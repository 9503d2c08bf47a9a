/*
 * Gives each test its own folder under the system temp path, copies the build output, and runs
 * programs with captured output and extra environment variables. SetRegistry builds the nested
 * folder and values.xml layout that the registry-backed tests point MONO_REGISTRY_PATH at.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Tests
{
    /// <summary>
    /// Starts the built programs under mono and writes the registry files Mono reads under
    /// MONO_REGISTRY_PATH.
    /// </summary>
    static class Support
    {
        public static string Out
        {
            // The built programs are expected in the same folder as the test assembly.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string TempDir()
        {
            // A GUID in "N" form, 32 hex digits without hyphens, makes each folder name unique.
            // The folders are not deleted here.
            string dir = Path.Combine(Path.GetTempPath(), "dt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A copy of the built programs (not their plug-in folders) in a folder of the test's.</summary>
        public static string Host(string dir)
        {
            string host = Path.Combine(dir, "host");
            Directory.CreateDirectory(host);
            // File.Copy without overwrite throws if a file of that name already exists, so Host
            // works once per dir.
            foreach (string file in Directory.GetFiles(Out))
                File.Copy(file, Path.Combine(host, Path.GetFileName(file)));
            return host;
        }

        public static int Run(string exe, string args, Dictionary<string, string> env, out string output, string workDir = null)
        {
            // Only the program path is quoted, and args is appended as given, so callers must
            // quote any argument that contains spaces.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = workDir ?? Out;
            // Set before the caller's entries, so env can override MONO_IOMAP.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var pair in env)
            {
                psi.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var p = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end, so neither pipe can fill and stall the child. The error text is appended
                // after the output.
                var error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += error.Result;
                return p.ExitCode;
            }
        }

        /// <summary>Sets values (name, value pairs) of a LocalMachine key in the registry at root.</summary>
        public static void SetRegistry(string root, string key, params object[] values)
        {
            // The key is lowercased and split on backslashes into nested folders. For example,
            // root plus SOFTWARE\Foo becomes root/LocalMachine/software/foo/values.xml.
            string dir = Path.Combine(new[] { root, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "values.xml");
            // Loading an existing file lets repeated calls on one key add values instead of
            // replacing the file.
            var doc = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            for (int i = 0; i < values.Length; i += 2)
            {
                // A value with the same name is removed first, so setting a name twice keeps only
                // the last value.
                doc.Elements("value").Where(v => (string)v.Attribute("name") == (string)values[i]).Remove();
                // values must alternate between name and value; an odd count fails on the last
                // name when reading values[i + 1].
                object value = values[i + 1];
                var element = new XElement("value", new XAttribute("name", values[i]));
                // A string array is written as type string-array with one string child per item.
                // An int gets type int, and anything else is written through ToString as type
                // string.
                if (value is string[] strings)
                {
                    element.Add(new XAttribute("type", "string-array"), strings.Select(s => new XElement("string", s)));
                }
                else
                {
                    element.Add(new XAttribute("type", value is int ? "int" : "string"), value.ToString());
                }
                doc.Add(element);
            }
            doc.Save(file);
        }
    }
}
