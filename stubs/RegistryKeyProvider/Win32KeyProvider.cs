// Stand-in for the registry key provider that Applications.cs reads the registry through: a
// machine's root key (this machine's only) and its subkeys in the 64-bit or the 32-bit view, over
// Microsoft.Win32.RegistryKey.
using System;

namespace Microsoft.Win32
{
    public interface IRegistryKeyProvider
    {
        int ValueCount { get; }
        IRegistryKeyProvider OpenSubKey(string name, bool writable, bool is64Bit);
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

        /// <summary>The subkey in the chosen view, or null when it does not exist.</summary>
        public IRegistryKeyProvider OpenSubKey(string name, bool writable, bool is64Bit)
        {
            RegistryKey subKey;
            if (key == null)
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, is64Bit ? RegistryView.Registry64 : RegistryView.Registry32))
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
