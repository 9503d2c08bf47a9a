/*
 * Wraps advapi32 registry calls behind a static class that works on raw key handles under
 * HKEY_LOCAL_MACHINE, plus helpers that copy and rename keys through the managed RegistryKey API.
 * Callers get a handle from one of the GetRegistryKeyHandle methods or CreateSubKey, pass it to
 * SetValue, GetValue, DeleteValue or DeleteKey, and release it with RegCloseKey, since nothing
 * here closes the handles it returns. Writes and reads convert between .NET objects and the native
 * layouts for DWORD, binary, multi-string and string data. Failures surface either as a returned
 * Win32 error code or as an exception, depending on the method.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Syravex.Impact360.HFR_Common
{
    public static class RegistryHKey
    {
        #region // low-level stuff
        /// <summary>
        /// Predefined Win32 root-key handles, passed as the hKey argument of RegOpenKeyExW; they
        /// are never closed.
        /// </summary>
        public static nuint HKEY_CURRENT_USER = (UIntPtr)(0x80000001); // HKEY_CURRENT_USER
        public static nuint HKEY_LOCAL_MACHINE = (UIntPtr)(0x80000002); // HKEY_LOCAL_MACHINE

        /// <summary>
        /// Win32 error codes returned by the advapi32 functions below; FileNotFound is what a
        /// missing key or value yields.
        /// </summary>
        public const int Success = 0;
        public const int FileNotFound = 2;
        public const int AccessDenied = 5;
        public const int InvalidParameter = 87;
        public const int MoreData = 234;
        public const int NoMoreEntries = 259;
        public const int MarkedForDeletion = 1018;

        /// <summary>
        /// maximum name-length defined in subkey container.
        /// </summary>
        public const int BufferMaxLength = 2048;

        /// <summary>
        /// Access-mask bits OR-ed into samDesired, e.g. KEY_READ | KEY_WOW64_64KEY | KEY_SET_VALUE
        /// gives 0x20019 | 0x100 | 0x2 = 0x2011B.
        /// </summary>
        public static int KEY_QUERY_VALUE = 1;
        public static int KEY_READ = 0x20019;
        public static int KEY_SET_VALUE = 0x02;
        public static int KEY_CREATE_SUB_KEY = 0x04;
        public static int KEY_ENUMERATE_SUB_KEYS = 0x08;
        public static int KEY_WOW64_64KEY = 0x100; // Indicates that an application on 64-bit Windows should operate on the 64-bit registry view.
        public static int KEY_WOW64_32KEY = 0x200; // Indicates that an application on 64-bit Windows should operate on the 32-bit registry view.

        private const int Int32ByteSize = 4;

        private const uint REG_SZ = 1;

        [DllImport("advapi32.dll")]
        internal static extern Int32 RegCloseKey(nuint hKey);

        /// <summary>
        /// These overloads share one native entry point and differ only in how the data argument is
        /// marshaled; rawDataLength is a byte count in each.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegSetValueEx", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(nuint keyBase, string valueName, IntPtr reserved, RegistryValueKind type, StringBuilder data, int rawDataLength);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueEx", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(nuint keyBase, string valueName, IntPtr reserved, RegistryValueKind type, string data, int rawDataLength);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueEx", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(nuint keyBase, string valueName, IntPtr reserved, RegistryValueKind type, byte[] rawData, int rawDataLength);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueEx", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(nuint keyBase, string valueName, IntPtr reserved, RegistryValueKind type, ref int data, int rawDataLength);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteKey", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteKey(nuint keyHandle, string valueName);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteValue", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteValue(nuint keyHandle, string valueName);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern Int32 RegOpenKeyExW(
            nuint hKey,
            string subKey,
            UInt32 options,
            int sam,
            out nuint phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegEnumKeyW", CharSet = CharSet.Unicode)]
        private static extern int RegEnumKeyW(
            nuint keyBase,
            int index,
            StringBuilder nameBuffer,
            int bufferLength);

        /// <summary>
        /// GetValue calls this twice: with lpData zero it only reports the type and required byte
        /// size in lpcbData, then with a buffer of that size it fills the data.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Int32 RegQueryValueExW(
                        nuint rKey,
                        [MarshalAs(UnmanagedType.LPWStr)] string lpValueName,
                        IntPtr reserved,
                        out uint lpType,
                        IntPtr lpData,
                        ref uint lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegCreateKeyEx(
                      nuint hkey,
                      string subKey,
                      UInt32 reserved,
                      string lpClass,
                      UInt32 options,
                      int samDesired,
                      IntPtr securityAttributes,
                      out nuint result,
                      out UInt32 disposition);

        /// <summary>
        /// Picks the registry type from the runtime type of value: Int32 becomes DWORD, byte[]
        /// binary, string[] a multi-string, and any other non-array its ToString text. value must
        /// not be null, as GetType is called on it first. The Win32 code from RegSetValueEx is
        /// returned, not thrown, so callers must compare it to Success.
        /// </summary>
        public static int SetValue(nuint KeyPtr, string name, object value)
        {
            int retval;
            if (value.GetType() == typeof(Int32))
            {
                var data = (int)value;
                retval = RegSetValueEx(KeyPtr, name, IntPtr.Zero, RegistryValueKind.DWord, ref data, Int32ByteSize);
            }
            else if (value.GetType() == typeof(byte[]))
            {
                var data = (Byte[])value;
                retval = RegSetValueEx(KeyPtr, name, IntPtr.Zero, RegistryValueKind.Binary, data, data.Length);
            }
            else if (value.GetType() == typeof(string[]))
            {
                // Each element is followed by a null character and one more null ends the list;
                // e.g. {"a","b"} becomes "a\0b\0\0", 5 UTF-16 chars or 10 bytes.
                var data = (string[])value;
                var sb = new StringBuilder();
                foreach (var v in data)
                {
                    sb.Append(v);
                    sb.Append('\0');
                }
                sb.Append('\0');
                var bytes = Encoding.Unicode.GetBytes(sb.ToString());

                retval = RegSetValueEx(KeyPtr, name, IntPtr.Zero, RegistryValueKind.MultiString, bytes, bytes.Length);
            }
            else
            {
                // Other arrays are refused instead of being written as the array's type-name text.
                if (value.GetType().IsArray)
                {
                    throw new ArgumentException("Only string and byte arrays can written as registry values");
                }

                // The terminating null is appended so the byte count includes it; e.g. 42 becomes
                // "42\0", 3 chars, 6 bytes when the system char size is 2 as on Windows.
                var data = String.Format("{0}{1}", value, '\0');
                retval = RegSetValueEx(KeyPtr, name, IntPtr.Zero, RegistryValueKind.String, data, data.Length * Marshal.SystemDefaultCharSize);
            }
            return retval;
        }

        /// <summary>
        /// Opens or creates subkey with read, create-subkey and set-value access and returns the
        /// handle, which stays open until passed to RegCloseKey; a failing code is thrown via
        /// ExceptionForError.
        /// </summary>
        public static nuint CreateSubKey(nuint key, string subkey)
        {
            nuint ptrKeyHandle;
            var securityAttributes = IntPtr.Zero;
            uint dispositionOfRegKey;
            var ret = RegCreateKeyEx(key, subkey, 0, null, 0,
                KEY_READ | KEY_CREATE_SUB_KEY | KEY_SET_VALUE, securityAttributes, out ptrKeyHandle, out dispositionOfRegKey);
            if (ret != Success)
            {
                throw ExceptionForError(ret);
            }

            return ptrKeyHandle;
        }

        /// <summary>
        /// AccessDenied maps to UnauthorizedAccessException; any other code becomes a
        /// Win32Exception carrying that code, so its message comes from the system.
        /// </summary>
        private static Exception ExceptionForError(int code)
        {
            switch (code)
            {
                case AccessDenied:
                    return new UnauthorizedAccessException();
                default:
                    return new System.ComponentModel.Win32Exception(code);
            }
        }

        /// <summary>
        /// Tries to get a registry key for writing.
        /// </summary>
        public static nuint GetRegistryKeyHandle(string regKeyPath)
        {
            if (string.IsNullOrEmpty(regKeyPath))
            {
                throw new ArgumentNullException("regKeyPath", "GetRegistryKeyHandle: regKeyPath is null or empty.");
            }
            // Because of &&, the 32-bit view is tried only when the 64-bit open fails, and
            // keyHandle holds the result of the last open that ran. A nonzero code from both can
            // mean a missing key or denied write access; both lead to the same
            // ApplicationException.
            nuint keyHandle;

            // same path in 64 and 32- bit system
            // try 64- bit first to support 64 bit systems
            // try 32- bit as a second option in case proccess runs as a 32 bit process and the key is 32 bit.
            if (
                RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY | KEY_SET_VALUE, out keyHandle) != 0 &&
                RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY | KEY_SET_VALUE, out keyHandle) != 0
                )
            {
                throw new ApplicationException(string.Format("GetRegistryKeyHandle: Could not find regstrykey [{0}\\{1}]", Registry.LocalMachine, regKeyPath));
            }

            return keyHandle;
        }

        public static nuint GetRegistryKeyHandle32Bit(string regKeyPath)
        {
            if (string.IsNullOrEmpty(regKeyPath))
            {
                throw new ArgumentNullException("regKeyPath", "GetRegistryKeyHandle: regKeyPath is null or empty.");
            }
            nuint keyHandle;

            if (RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKeyPath, 0, KEY_READ | KEY_WOW64_32KEY | KEY_SET_VALUE, out keyHandle) != 0)
            {
                throw new ApplicationException(string.Format("GetRegistryKeyHandle32Bit: Could not find regstrykey [{0}\\{1}]", Registry.LocalMachine, regKeyPath));
            }

            return keyHandle;
        }

        /// <summary>
        /// Opens only the 64-bit view with no fallback, so a key present only in the 32-bit view
        /// throws here; the 32-bit variant above is the mirror case.
        /// </summary>
        public static nuint GetRegistryKeyHandle64Bit(string regKeyPath)
        {
            if (string.IsNullOrEmpty(regKeyPath))
            {
                throw new ArgumentNullException("regKeyPath", "GetRegistryKeyHandle: regKeyPath is null or empty.");
            }
            nuint keyHandle;

            if (RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKeyPath, 0, KEY_READ | KEY_WOW64_64KEY | KEY_SET_VALUE, out keyHandle) != 0)
            {
                throw new ApplicationException(string.Format("GetRegistryKeyHandle64Bit: Could not find regstrykey [{0}\\{1}]", Registry.LocalMachine, regKeyPath));
            }

            return keyHandle;
        }

        /// <summary>
        /// Deletes one named value under the open handle and returns the Win32 code. Only a missing
        /// value with shouldThrowWhenKeyMissing set throws; success, a key marked for deletion and
        /// any other failure all come back as the returned code.
        /// </summary>
        public static int DeleteValue(nuint handle, string value, bool shouldThrowWhenKeyMissing)
        {
            var hResult = RegDeleteValue(handle, value);

            if (hResult == MarkedForDeletion)
            {
                return hResult;
            }
            if (hResult == FileNotFound)
            {
                if (shouldThrowWhenKeyMissing)
                {
                    throw new ArgumentException("value " + value);
                }
                return hResult;
            }

            return hResult;
        }

        /// <summary>
        /// Returns the Win32 code and, as in DeleteValue, throws only on FileNotFound with the flag
        /// set. RegDeleteKey fails on a subkey that still has subkeys, and that failure is
        /// returned, not thrown.
        /// </summary>
        public static int DeleteKey(nuint handle, string keyName, bool shouldThrowWhenKeyMissing)
        {
            var hResult = RegDeleteKey(handle, keyName);
            if (hResult == FileNotFound)
            {
                if (shouldThrowWhenKeyMissing)
                {
                    throw new ArgumentException("key " + keyName);
                }
                return hResult;
            }
            return hResult;
        }

        /// <summary>
        /// The first native call, with no buffer, learns the size; the second fills an unmanaged
        /// buffer of exactly that size. Any failing code from either call yields defaultValue, so a
        /// missing value and other errors look the same to the caller.
        /// </summary>
        public static object GetValue(nuint KeyPtr, string name, object defaultValue)
        {
            Trace.WriteLine(string.Format("Getting data of key {0}, value {1}", KeyPtr, name));
            uint lpcbData = 0;
            uint lpType;
            var hResult = RegQueryValueExW(KeyPtr, name, IntPtr.Zero, out lpType, IntPtr.Zero, ref lpcbData);

            if (hResult != Success)
            {
                if (FileNotFound == hResult)
                {
                    Trace.WriteLine(string.Format("Value ({0}) not found", name));
                    return defaultValue;
                }
                return defaultValue;
            }

            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                // The finally frees the buffer whether conversion returns or throws.
                dataPtr = Marshal.AllocHGlobal((int)lpcbData);
                hResult = RegQueryValueExW(KeyPtr, name, IntPtr.Zero, out lpType, dataPtr, ref lpcbData);
                if (hResult != Success)
                {
                    if (FileNotFound != hResult)
                    {
                        return defaultValue;
                    }
                    return defaultValue;
                }

                // Binary, multi-string and other kinds make IntPtr2Data throw
                // NotImplementedException, so GetValue throws for them rather than returning
                // defaultValue.
                object retVal = IntPtr2Data((RegistryValueKind)lpType, dataPtr);
                return retVal;
            }
            finally
            {
                Marshal.FreeHGlobal(dataPtr);
            }
        }

        /// <summary>
        /// The delete runs only after the copy returns, so a failing copy leaves the original tree
        /// in place. The returned destination key is still open and owned by the caller.
        /// </summary>
        public static Microsoft.Win32.RegistryKey RenameSubKey(Microsoft.Win32.RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            var renamedKey = CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);

            return renamedKey;
        }

        /// <summary>
        /// parentKey must be writable for CreateSubKey, which creates or opens newKeyName; the
        /// source is opened read-only and closed after copying, while the destination is returned
        /// open.
        /// </summary>
        public static Microsoft.Win32.RegistryKey CopyKey(Microsoft.Win32.RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            var destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            var sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyKey(sourceKey, destinationKey);
            sourceKey.Close();

            return destinationKey;
        }

        /// <summary>
        /// Copies depth first: all values of sourceKey, then for each subkey creates the matching
        /// destination subkey, recurses, and closes both child keys. Same-named values already in
        /// the destination are overwritten.
        /// </summary>
        private static void RecurseCopyKey(Microsoft.Win32.RegistryKey sourceKey, Microsoft.Win32.RegistryKey destinationKey)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps expandable strings in raw %VAR% form, and
                // passing the source kind to SetValue keeps the copy's type unchanged.
                object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //For Each subKey 
            //Create a new subKey on destinationKey 
            //Put the subKey values into the new destinationKey subKey
            //Loop
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                var sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                var destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
                sourceSubKey.Close();
                destSubKey.Close();
            }
        }

        /// <summary>
        /// DWORD becomes int, QWORD long, and string or expandable string a string read up to its
        /// first null, left unexpanded; any other kind is logged and throws.
        /// </summary>
        private static object IntPtr2Data(RegistryValueKind dataType, IntPtr dataPtr)
        {
            object retVal = new object();
            switch (dataType)
            {
                case RegistryValueKind.DWord:
                    retVal = Marshal.ReadInt32(dataPtr);
                    break;
                case RegistryValueKind.QWord:
                    retVal = Marshal.ReadInt64(dataPtr);
                    break;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    retVal = Marshal.PtrToStringUni(dataPtr);
                    break;
                default:
                    string error = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Retrieved unsupported value type ({0})/n. Supported types are: String,Int32,Int64", dataType.ToString());
                    Trace.TraceError(error);
                    throw new NotImplementedException(error);
            }

            return retVal;
        }
        #endregion
    }
}
