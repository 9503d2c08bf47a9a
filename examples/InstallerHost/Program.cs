// Example installer host: loads a plug-in assembly, sets each plug-in class up as the installer
// does (detections from an ExtractedParamsDS XML file, component name, machine address,
// properties, prerequisites, configuration values, component info), then calls Loading() and
// FinalChecking() and prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Rinst.Interfaces;

class Program
{
    /// <summary>
    /// Returns 1 for too few arguments and 2 when any plug-in throws. A FinalChecking result of
    /// false still returns 0.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: InstallerHost.exe <plug-in.dll> <detection.xml> [class=Name] [component=Name] [machine=Address]");
            Console.WriteLine("       [action=Install|Uninstall] [removable=true] [property:Name=Value] [prereq:Key=Section|Name|DisplayName] [config:Key=Value]");
            return 1;
        }
        var detections = new Dictionary<string, Dictionary<string, string>>();
        // Each ParamsTable element is one detection row. Rows are grouped by SectionName, and a
        // repeated ParamName in a section overwrites the earlier value.
        foreach (XElement row in XElement.Load(args[1]).Elements("ParamsTable"))
        {
            string section = (string)row.Element("SectionName");
            if (!detections.ContainsKey(section))
                detections[section] = new Dictionary<string, string>();
            // A missing Value element becomes an empty string. A missing SectionName or ParamName
            // gives a null key, which throws.
            detections[section][(string)row.Element("ParamName")] = (string)row.Element("Value") ?? string.Empty;
        }
        var settings = new Dictionary<string, string>();
        var properties = new Dictionary<string, Property>();
        var prerequisites = new Dictionary<string, Prerequisite>();
        var configuration = new Dictionary<string, string>();
        foreach (string arg in args.Skip(2))
        {
            // Splits at the first '=' only, so config:Url=a=b gives key Url and value a=b. An
            // argument without '=' gets an empty value.
            string[] pair = arg.Split(new[] { '=' }, 2);
            string value = pair.Length > 1 ? pair[1] : string.Empty;
            // "property:" has 9 characters and "prereq:" and "config:" have 7 each, so Substring
            // removes exactly the prefix.
            if (pair[0].StartsWith("property:"))
                properties[pair[0].Substring(9)] = new Property { Value = value };
            else if (pair[0].StartsWith("prereq:"))
            {
                string[] parts = value.Split('|');
                // Missing trailing parts become null: prereq:Db=SQL gives Section SQL, with null
                // Name and DisplayName.
                prerequisites[pair[0].Substring(7)] = new Prerequisite { Section = parts[0], Name = parts.ElementAtOrDefault(1), DisplayName = parts.ElementAtOrDefault(2) };
            }
            else if (pair[0].StartsWith("config:"))
                configuration[pair[0].Substring(7)] = value;
            else
                settings[pair[0]] = value;
        }
        string className;
        settings.TryGetValue("class", out className);
        int failures = 0;
        // Runs every concrete IPlugin type unless class= limits the run to types with that simple
        // name.
        foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            if (className != null && type.Name != className)
                continue;
            IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
            // action is parsed case-insensitively and removable with bool.Parse. A bad value
            // throws outside the try and ends the program.
            var info = new ComponentInfo
            {
                Action = settings.ContainsKey("action") ? (Rinst.Interfaces.Action)Enum.Parse(typeof(Rinst.Interfaces.Action), settings["action"], true) : Rinst.Interfaces.Action.Install,
                Removable = settings.ContainsKey("removable") && bool.Parse(settings["removable"])
            };
            plugin.ComponentName = settings.ContainsKey("component") ? settings["component"] : string.Empty;
            plugin.MachineAddress = settings.ContainsKey("machine") ? settings["machine"] : Environment.MachineName;
            plugin.DetectionsTable = detections;
            plugin.Properties = properties;
            plugin.Prerequisite = prerequisites;
            // Only IPluginNG plug-ins get the configuration values and info. For the others, info
            // keeps its parsed values and is still printed.
            if (plugin is IPluginNG)
            {
                ((IPluginNG)plugin).ConfigurationValues = configuration;
                ((IPluginNG)plugin).ComponentInfo = info;
            }
            Console.WriteLine("== " + type.Name);
            try
            {
                plugin.Loading();
                Console.WriteLine("Loading: done");
                Console.WriteLine("FinalChecking: " + plugin.FinalChecking());
            }
            catch (Exception ex)
            {
                failures++;
                // Unwraps a reflection TargetInvocationException so that the plug-in's own message
                // is shown.
                Console.WriteLine("Failed: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
            }
            // Printed even after a failure, showing whatever flags the plug-in set on info before
            // it threw.
            Console.WriteLine("ComponentInfo: Removable={0} Restart={1} RestartOnRemove={2}", info.Removable, info.Restart, info.RestartOnRemove);
        }
        return failures == 0 ? 0 : 2;
    }
}
