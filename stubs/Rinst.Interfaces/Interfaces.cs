// Stand-in for the installer host's plug-in interface (the host program itself is not here): the
// types the installer plug-ins implement and read. The host sets the properties, then calls
// Loading() and FinalChecking().
using System.Collections.Generic;

namespace Rinst.Interfaces
{
    public interface IPlugin
    {
        string ComponentName { get; set; }
        Dictionary<string, Dictionary<string, string>> DetectionsTable { get; set; }
        string MachineAddress { get; set; }
        Dictionary<string, Prerequisite> Prerequisite { get; set; }
        Dictionary<string, Property> Properties { get; set; }
        void Loading();
        bool FinalChecking();
    }

    public interface IPluginNG
    {
        Dictionary<string, string> ConfigurationValues { set; }
        ComponentInfo ComponentInfo { get; set; }
    }

    /// <summary>A prerequisite of the component: the detection section and name it is found under.</summary>
    public class Prerequisite
    {
        public string Section { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class Property
    {
        public string Value { get; set; }
    }

    public enum Action
    {
        Install,
        Uninstall
    }

    /// <summary>What the host does with the component, and what the plug-ins decide about it.</summary>
    public class ComponentInfo
    {
        public Action Action { get; set; }
        public bool Removable { get; set; }
        public bool Restart { get; set; }
        public bool RestartOnRemove { get; set; }
    }
}
