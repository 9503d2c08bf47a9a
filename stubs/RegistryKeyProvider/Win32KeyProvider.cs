// Stand-in for the registry key provider that Applications.cs reads the registry through: a
// machine's root key (this machine's only) and its subkeys in the native or the 32-bit
// (Wow6432Node) view, over Microsoft.Win32.RegistryKey. Where the registry has no views (Mono),
// the 32-bit view of SOFTWARE is read under SOFTWARE\Wow6432Node as Windows redirects it.
using System;

namespace Microsoft.Win32
{
    public interface IRegistryKeyProvider
    {
        int ValueCount { get; }
        IRegistryKeyProvider OpenSubKey(string name, bool writable, bool wow6432Node);
        string[] GetSubKeyNames();
        object GetValue(string name, object defaultValue);
        void Close(bool flush);
    }

    public class Win32KeyProvider : IRegistryKeyProvider
    {
        readonly string machineName;
        readonly RegistryHive hive;
        readonly RegistryKey key;

        /// <summary>The root key of a machine, from its predefined handle (HKEY_LOCAL_MACHINE ...); "" is this machine.</summary>
        public Win32KeyProvider(string machineName, IntPtr rootKey)
        {
            if (!string.IsNullOrEmpty(machineName) && machineName != "." && !string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only this machine's registry can be read: " + machineName);
            this.machineName = machineName;
            hive = (RegistryHive)unchecked((int)rootKey.ToInt64());
        }

        Win32KeyProvider(string machineName, RegistryHive hive, RegistryKey key)
        {
            this.machineName = machineName;
            this.hive = hive;
            this.key = key;
        }

        public int ValueCount
        {
            get { return key == null ? 0 : key.ValueCount; }
        }

        /// <summary>The subkey in the native or the 32-bit view, or null when it does not exist.</summary>
        public IRegistryKeyProvider OpenSubKey(string name, bool writable, bool wow6432Node)
        {
            RegistryKey subKey;
            if (key == null)
            {
                if (wow6432Node && Type.GetType("Mono.Runtime") != null && name.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase))
                    name = @"SOFTWARE\Wow6432Node\" + name.Substring(9);
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, wow6432Node ? RegistryView.Registry32 : RegistryView.Registry64))
                    subKey = root.OpenSubKey(name, writable);
            }
            else
            {
                subKey = key.OpenSubKey(name, writable);
            }
            return subKey == null ? null : new Win32KeyProvider(machineName, hive, subKey);
        }

        public string[] GetSubKeyNames()
        {
            return key == null ? new string[0] : key.GetSubKeyNames();
        }

        public object GetValue(string name, object defaultValue)
        {
            return key == null ? defaultValue : key.GetValue(name, defaultValue);
        }

        public void Close(bool flush)
        {
            if (key == null)
                return;
            if (flush)
                key.Flush();
            key.Close();
        }
    }
}
