// Stand-in for the Windows management host (WMI repository and service manager): instances of
// WMI classes come from a machine file (XML) named by the environment variable STANDIN_MACHINE,
// Win32_Process from the live process list in /proc.
//
// <machine>
//   <class name="Win32_Service">
//     <instance>
//       <property name="Name">Spooler</property>
//       <property name="ProcessId" type="uint32">1234</property>
//       <property name="IPAddress" type="string[]"><item>10.0.0.5</item></property>
//     </instance>
//   </class>
// </machine>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WindowsManagement
{
    public class MachineFile
    {
        readonly string path;
        readonly XDocument document;

        public MachineFile()
        {
            path = Environment.GetEnvironmentVariable("STANDIN_MACHINE");
            // With STANDIN_MACHINE unset or naming a missing file, the machine starts empty. In
            // that case every class except Win32_Process has no instances.
            document = !string.IsNullOrEmpty(path) && File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("machine"));
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("STANDIN_MACHINE names no machine file");
            document.Save(path);
        }

        public IEnumerable<XElement> Instances(string className)
        {
            return document.Root.Elements("class")
                .Where(c => string.Equals((string)c.Attribute("name"), className, StringComparison.OrdinalIgnoreCase))
                .Elements("instance");
        }

        /// <summary>The instance of the class whose property has the value (case-insensitive), or null.</summary>
        public XElement Find(string className, string property, string value)
        {
            return Instances(className).FirstOrDefault(i => string.Equals(Get(i, property) as string, value, StringComparison.OrdinalIgnoreCase));
        }

        public static object Get(XElement instance, string property)
        {
            XElement p = Property(instance, property);
            return p == null ? null : Value(p);
        }

        public static void Set(XElement instance, string property, object value)
        {
            XElement p = Property(instance, property);
            if (p == null)
            {
                p = new XElement("property", new XAttribute("name", property));
                if (!(value is string))
                    p.Add(new XAttribute("type", TypeName(value)));
                instance.Add(p);
            }
            p.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static XElement Property(XElement instance, string property)
        {
            return instance.Elements("property").FirstOrDefault(p => string.Equals((string)p.Attribute("name"), property, StringComparison.OrdinalIgnoreCase));
        }

        static string TypeName(object value)
        {
            if (value is bool) return "boolean";
            if (value is uint) return "uint32";
            if (value is int) return "sint32";
            return "string";
        }

        /// <summary>The properties of each instance of the class, in file order, with typed values.</summary>
        public List<List<KeyValuePair<string, object>>> Read(string className)
        {
            // Win32_Process rows carry only five properties, and Description simply repeats Name.
            // Real WMI instances of this class have many more properties.
            if (string.Equals(className, "Win32_Process", StringComparison.OrdinalIgnoreCase))
                return Processes();
            // A class absent from the file yields an empty list. WMI instead throws a
            // ManagementException for an invalid class.
            return Instances(className)
                .Select(i => i.Elements("property").Select(p => new KeyValuePair<string, object>((string)p.Attribute("name"), Value(p))).ToList())
                .ToList();
        }

        static object Value(XElement property)
        {
            string type = ((string)property.Attribute("type") ?? "string").ToLowerInvariant();
            if (type.EndsWith("[]"))
            {
                string itemType = type.Substring(0, type.Length - 2);
                var items = property.Elements("item").Select(i => Scalar(itemType, i.Value)).ToArray();
                Array array = Array.CreateInstance(items.Length > 0 ? items[0].GetType() : typeof(string), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }
            return Scalar(type, property.Value);
        }

        static object Scalar(string type, string text)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "boolean": return bool.Parse(text);
                case "uint8": return byte.Parse(text, c);
                case "uint16": return ushort.Parse(text, c);
                case "uint32": return uint.Parse(text, c);
                case "uint64": return ulong.Parse(text, c);
                case "sint8": return sbyte.Parse(text, c);
                case "sint16": return short.Parse(text, c);
                case "sint32": return int.Parse(text, c);
                case "sint64": return long.Parse(text, c);
                case "real32": return float.Parse(text, c);
                case "real64": return double.Parse(text, c);
                default: return text;
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        static List<List<KeyValuePair<string, object>>> Processes()
        {
            var result = new List<List<KeyValuePair<string, object>>>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    int close = stat.LastIndexOf(')');
                    string name = stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1);
                    uint parent = uint.Parse(stat.Substring(close + 2).Split(' ')[1]);
                    var buffer = new byte[4096];
                    int length = readlink(Path.Combine(dir, "exe"), buffer, buffer.Length);
                    string exe = length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
                    result.Add(new List<KeyValuePair<string, object>>
                    {
                        new KeyValuePair<string, object>("ProcessId", pid),
                        new KeyValuePair<string, object>("ParentProcessId", parent),
                        new KeyValuePair<string, object>("Name", name),
                        new KeyValuePair<string, object>("Description", name),
                        new KeyValuePair<string, object>("ExecutablePath", exe),
                    });
                }
                catch (Exception)
                {
                    // The process ended while it was read.
                }
            }
            return result;
        }

        /// <summary>
        /// Answers WQL: SELECT * | p1, p2 FROM Class [WHERE cond [AND cond ...]], where a condition is
        /// p = v, p &lt;&gt; v, p != v or p LIKE v, and v is '...' or "..." (with \ escapes), a number, TRUE or FALSE;
        /// and REFERENCES OF {path} WHERE ResultClass = Class: the instances of the class with a property naming that object.
        /// </summary>
        public List<List<KeyValuePair<string, object>>> Query(string wql, out string className)
        {
            Match r = Regex.Match(wql, @"^\s*references\s+of\s*\{(.*)\}\s*where\s+resultclass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (r.Success)
            {
                className = r.Groups[2].Value;
                string target = RelativePath(r.Groups[1].Value);
                return Read(className).Where(row => row.Any(p => p.Value is string && string.Equals(RelativePath((string)p.Value), target, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            Match m = Regex.Match(wql, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*(?:where\b(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw new System.Management.ManagementException("Invalid query");
            className = m.Groups[2].Value;
            var conditions = Conditions(m.Groups[3].Value);
            var rows = Read(className).Where(row => conditions.All(c => c(row)));
            string select = m.Groups[1].Value.Trim();
            if (select == "*")
                return rows.ToList();
            string[] names = select.Split(',').Select(s => s.Trim()).ToArray();
            return rows.Select(row => names.Select(n => new KeyValuePair<string, object>(n,
                row.FirstOrDefault(p => string.Equals(p.Key, n, StringComparison.OrdinalIgnoreCase)).Value)).ToList()).ToList();
        }

        /// <summary>The properties of the instance that an object path (Class.Key="v") names by its key, or null.</summary>
        public List<KeyValuePair<string, object>> ByPath(string objectPath)
        {
            string[] classAndKey = RelativePath(objectPath).Split(new[] { '.' }, 2);
            var keys = Conditions(classAndKey.Length > 1 ? classAndKey[1] : string.Empty);
            return Read(classAndKey[0]).FirstOrDefault(row => keys.All(k => k(row)));
        }

        /// <summary>An object path without its \\server\namespace: part.</summary>
        static string RelativePath(string objectPath)
        {
            return Regex.Replace(objectPath.Trim(), @"^(\\\\[^\\]*\\)?[\w\\]*:", "");
        }

        static List<Func<List<KeyValuePair<string, object>>, bool>> Conditions(string where)
        {
            var result = new List<Func<List<KeyValuePair<string, object>>, bool>>();
            int i = 0;
            while (true)
            {
                // Conditions can only be joined with AND. OR, NOT, <, >, <= and >= end with
                // "Invalid query" here, although WQL accepts them. All comparisons are on the
                // invariant text form, case-insensitive, so 5 and "05" are not equal.
                Match m = new Regex(@"\G\s*(\w+)\s*(=|<>|!=|like\b)\s*", RegexOptions.IgnoreCase).Match(where, i);
                if (!m.Success)
                {
                    if (where.Substring(i).Trim().Length > 0)
                        throw new System.Management.ManagementException("Invalid query");
                    return result;
                }
                i = m.Index + m.Length;
                string literal = Literal(where, ref i);
                string name = m.Groups[1].Value;
                string op = m.Groups[2].Value.ToLowerInvariant();
                // LIKE supports only % and _. WQL LIKE also supports [ ] character ranges and ^
                // negation, which are matched literally here.
                Regex like = op == "like" ? new Regex("^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline) : null;
                result.Add(row =>
                {
                    object value = row.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
                    string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (like != null)
                        return text != null && like.IsMatch(text);
                    bool equal = text != null && string.Equals(text, literal, StringComparison.OrdinalIgnoreCase);
                    return op == "=" ? equal : !equal;
                });
                Match and = new Regex(@"\G\s*and\b", RegexOptions.IgnoreCase).Match(where, i);
                if (and.Success)
                    i = and.Index + and.Length;
            }
        }

        static string Literal(string text, ref int i)
        {
            if (i < text.Length && (text[i] == '\'' || text[i] == '"'))
            {
                char quote = text[i++];
                var sb = new StringBuilder();
                for (; i < text.Length && text[i] != quote; i++)
                {
                    if (text[i] == '\\' && i + 1 < text.Length)
                        i++;
                    sb.Append(text[i]);
                }
                i++;
                return sb.ToString();
            }
            Match m = new Regex(@"\G[^\s]+").Match(text, i);
            i = m.Index + m.Length;
            return m.Value;
        }
    }
}
