using System;
using Microsoft.Win32;
using Syravex.Impact360.SRValidator.Common;

namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
    /// <summary>
    /// Every access goes to HKEY_LOCAL_MACHINE, so writes need administrative rights. In a 32-bit
    /// process the keys are subject to WOW64 redirection.
    /// </summary>
    class RegistryHelper
    {
        public static void PersistRegistryHelper(string key, string valueKey, string value)
        {
            // CreateSubKey opens the key if it already exists, so repeated calls only overwrite
            // the value.
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                if (subKey != null)
                {
                    subKey.SetValue(valueKey, value, RegistryValueKind.String);
                }
                else
                {
                    Utils.WriteInfo("RegistryHelper", $"Coudn't create subkey {key}");
                }

            }
            // Logged even when the subkey could not be created and nothing was written.
            Utils.WriteInfo("RegistryHelper", $"PersistRegistryHelper to registry of {key}\\{valueKey} value {value}");
        }

        /// <summary>
        /// Returns defaultValue when the key or the value is missing. Any other registry type is
        /// converted with ToString.
        /// </summary>
        public static String ExtractRegistryHelper(string key, string value, string defaultValue)
        {
            string retValue = defaultValue;
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                if (subKey != null)
                {
                    Object retObj = subKey.GetValue(value);
                    if (retObj != null)
                    {
                        retValue = retObj.ToString();
                    }
                    else
                    {
                        Utils.WriteInfo("RegistryHelper", $"Coudn't find {key}\\{value}");
                    }

                }
                else
                {
                    Utils.WriteInfo("RegistryHelper", $"Coudn't find {key}");
                }

            }
            Utils.WriteInfo("RegistryHelper", $"ExtractRegistryHelper from registry of {key}\\{value} returned {retValue}");
            return retValue;
        }

    }
}
