/*
 * Static helpers that write and read string values under HKEY_LOCAL_MACHINE, logging each
 * operation through Utils.WriteInfo.
 */
using System;
using Microsoft.Win32;
using Syravex.Impact360.SRValidator.Common;

#region Using

#endregion
namespace Syravex.Impact360.SRValidator.HFRValidationPlugin
{
	/// <summary>
	/// Reads and writes string values under HKEY_LOCAL_MACHINE. In a 32-bit process the keys are
	/// subject to WOW64 redirection.
	/// </summary>
	class RegistryHelper
	{
	    /// <summary>
	    /// CreateSubKey opens the key or creates the whole path, and the value is always stored as
	    /// a string. The closing log line is written even when the key could not be created.
	    /// </summary>
	    public static void PersistRegistryHelper(string key, string valueKey, string value)
	    {
            //Set the value to the desired one
	        using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
	        {
	            if (registryKey != null)
	            {
	                registryKey.SetValue(valueKey, value, RegistryValueKind.String);
	            }
	            else
	            {
	                Utils.WriteInfo("RegistryHelper", string.Format("Coudn't create subkey {0}", key));
	            }
	        }

            Utils.WriteInfo("RegistryHelper", string.Format("PersistRegistryHelper to registry of {0}\\{1} value {2}", key, valueKey, value));
	    }

        /// <summary>
        /// Returns defaultValue when the key or the value is missing. Other value kinds come back
        /// through ToString, so a DWORD of 1 gives "1".
        /// </summary>
        public static string ExtractRegistryHelper(string key, string value, string defaultValue)
        {
            string extractedValue = defaultValue;

            using (RegistryKey registryKeyOpen = Registry.LocalMachine.OpenSubKey(key))
            {
                if (registryKeyOpen != null)
                {
                    var registryValue = registryKeyOpen.GetValue(value);
                    if (registryValue != null)
                    {
                        extractedValue = registryValue.ToString();
                    } else {
                        Utils.WriteInfo("RegistryHelper", string.Format("Coudn't find {0}\\{1}", key, value));
                    }
                } else {
                    Utils.WriteInfo("RegistryHelper", string.Format("Coudn't find {0}", key));
                }
            }

            // The log records the final result, default included, so it does not show whether the
            // value came from the registry.
            Utils.WriteInfo("RegistryHelper", string.Format("ExtractRegistryHelper from registry of {0}\\{1} returned {2}", key, value, extractedValue));

            return extractedValue;
        }
	}
}
