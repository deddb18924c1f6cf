using Microsoft.Win32;
using System;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Com.Absolute.PS.CustomInstaller
{
    /// <summary>
    /// Every key path here has the form "HIVE\sub\key", resolved in the registry view that matches
    /// the OS bitness.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Registry key access rights
        /// </summary>
        enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            /// <summary>
            /// Both view flags combined: 0x0100 | 0x0200 = 0x0300.
            /// </summary>
            WOW64_Res = 0x0300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// Determines if a given registry key exists
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <returns>If the registry key is found, return true. Otherwise return false</returns>
        public static bool KeyExists(string key)
        {
            // The handle is disposed on every path through the using block.
            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Determines if a given (default) key value exists whose data is not specified
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key will be checked</param>
        /// <returns>If the key is found, return true. Otherwise return false</returns>
        public static bool KeyExists(string key, string value)
        {
            // Handle (Default) references
            if ("(Default)".Equals(value))
                value = null;

            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                    return rk.GetValue(value) != null;
                else
                    return false;
            }
        }

        /// <summary>
        /// Determines if a given key value exists with the specified string data
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key will be checked</param>
        /// <param name="data">The expected data for the given key/value</param>
        /// <returns>If the key is found and the value is as expected, return true. Otherwise return false</returns>
        public static bool KeyExists(string key, string value, string data)
        {
            // Handle (Default) references
            if ("(Default)".Equals(value))
                value = null;

            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                {
                    // Passing null to GetValue reads the unnamed default value of the key.
                    object rKeyVal = rk.GetValue(value);
                    if (rKeyVal != null)
                    {
                        // Data of any registry type is compared as its Convert.ToString form, so a
                        // DWORD 5 matches the string "5".
                        return data.Equals(Convert.ToString(rKeyVal));
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Determines if a given key value exists with the specified integer data
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key will be checked</param>
        /// <param name="data">The expected data for the given key/value</param>
        /// <returns>If the key is found and the value is as expected, return true. Otherwise return false</returns>
        public static bool KeyExists(string key, string value, int data)
        {
            // Handle (Default) references
            if ("(Default)".Equals(value))
                value = null;

            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                {
                    Object rKeyVal = rk.GetValue(value);
                    if (rKeyVal != null)
                    {
                        // Data that is not an int, such as a non-numeric string or a QWORD above
                        // int.MaxValue, does not match.
                        int actualData;
                        return int.TryParse(Convert.ToString(rKeyVal), out actualData) && data.Equals(actualData);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Determines if a given key & value exists with the provided data.
        /// If the value is found, the value associated to it will be returned in the "actualData" parameter.
        /// </summary>
        /// <param name="key">The given registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key value will be checked</param>
        /// <param name="data">The expected registry data</param>
        /// <param name="actualData">The found registry data</param>
        /// <returns>If the value is found and its data is as expected, return true. Otherwise return false</returns>
        public static bool KeyExists(string key, string value, string data, out string actualData)
        {
            actualData = null;

            // Handle (Default) references
            if ("(Default)".Equals(value))
                value = null;

            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                {
                    Object rKeyVal = rk.GetValue(value);
                    if (rKeyVal != null)
                    {
                        // Set as soon as the value is found, so the caller sees the stored data
                        // even when the comparison fails.
                        actualData = Convert.ToString(rKeyVal);
                        return data.Equals(actualData);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the data for a given registry key and value
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key value will be checked</param>
        /// <param name="data">The returned data associated with the given key and value</param>
        /// <returns>If the value is retrieved, return true. Otherwise return false</returns>
        public static bool TryGetData(string key, string value, out string data)
        {
            data = null;

            // Handle (Default) references
            if ("(Default)".Equals(value))
                value = null;

            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                {
                    Object rKeyVal = rk.GetValue(value);
                    if (rKeyVal != null)
                    {
                        data = Convert.ToString(rKeyVal);
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the data for a given registry key and value
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key value will be checked</param>
        /// <param name="data">The returned data associated with the given key and value</param>
        /// <returns>If the value is retrieved, return true. Otherwise return false</returns>
        public static bool TryGetData(string key, string value, out int data)
        {
            // Stays 0 whenever the method returns false.
            data = 0;

            // Handle (Default) references
            if ("(Default)".Equals(value))
                value = null;

            using (RegistryKey rk = OpenKey(key))
            {
                if (rk != null)
                {
                    Object rKeyVal = rk.GetValue(value);
                    if (rKeyVal != null)
                    {
                        // Non-numeric or out-of-range data returns false.
                        return int.TryParse(Convert.ToString(rKeyVal), out data);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Tries to delete a given value under a registry key path
        /// </summary>
        /// <param name="key">The registry key path</param>
        /// <param name="value">The registry value to delete</param>
        /// <returns>If the key is found and deleted, or does not exist then return true. If there's another error (such as lacking permissions), return false.</returns>
        public static bool TryDeleteValue(string key, string value)
        {
            using (RegistryKey rk = OpenKey(key, true))
            {
                if (rk != null)
                {
                    // A missing value is not an error; any other failure from DeleteValue, such as
                    // lacking permissions, is reported as false.
                    try
                    {
                        rk.DeleteValue(value, false);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // A null handle counts as nothing left to delete.
                return true;
            }
        }

        /// <summary>
        /// Gets the base registry key from a given key string. For example: if the key string is "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft", then the HKEY_LOCAL_MACHINE RegistryKey object is returned.
        /// </summary>
        /// <param name="key">The given registry key to get the base key for</param>
        /// <returns>Returns the base RegistryKey for a given key</returns>
        public static RegistryKey GetBaseKey(string key)
        {
            // Read the key from registry
            RegistryView registryView = RegistryView.Registry64;

            // On a 64-bit OS the 64-bit view is used even from a 32-bit process, so reads and
            // writes reach the native keys rather than the WOW64-redirected ones.
            if (!Is64BitOperatingSystem())
            {
                registryView = RegistryView.Registry32;
            }

            // BaseKey is everything before the first backslash and SubKey the rest:
            // "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft" gives "HKEY_LOCAL_MACHINE" and
            // "SOFTWARE\Microsoft". A path with no backslash does not match, so both groups are
            // empty strings.
            string pattern = @"^(?<BaseKey>[^\\]+)\\(?<SubKey>.*)$";
            GroupCollection groups = Regex.Match(key, pattern).Groups;

            string baseKey = groups["BaseKey"].Value;

            try
            {
                RegistryKey baseRegistryKey;
                // Hive names must match exactly in upper case; anything else, including an empty
                // base, falls to the default branch.
                switch (baseKey)
                {
                    case "HKEY_CLASSES_ROOT":
                        baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView);
                        break;
                    case "HKEY_CURRENT_USER":
                        baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                        break;
                    case "HKEY_USERS":
                        baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.Users, registryView);
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, registryView);
                        break;
                    default:
                        // Unrecognised hive names resolve to HKEY_LOCAL_MACHINE.
                        baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                        break;
                }

                return baseRegistryKey;
            }
            catch
            {
                // Any failure opening the hive yields null.
                return null;
            }
        }

        /// <summary>
        /// Gets the subkey from a given registry key (not including the base keys)
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <returns>Returns the subkey from a given registry key</returns>
        public static string GetSubKeyString(string key)
        {
            // Same pattern as GetBaseKey, so the two parts always come from one split of the path.
            string pattern = @"^(?<BaseKey>[^\\]+)\\(?<SubKey>.*)$";
            GroupCollection groups = Regex.Match(key, pattern).Groups;

            return groups["SubKey"].Value;
        }

        /// <summary>
        /// Gets the registry key, without creating it.
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="writable">Whether the key is opened for writing</param>
        /// <returns>The subkey object, or null if the key does not exist</returns>
        public static RegistryKey OpenKey(string key, bool writable = false)
        {
            // Read the key from registry
            RegistryKey rk = GetBaseKey(key);

            string subKey = GetSubKeyString(key);

            return rk.OpenSubKey(subKey, writable);
        }

        /// <summary>
        /// Writes to a given registry key and value
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key value will be written</param>
        /// <param name="data">The data to write for the given registry key and value</param>
        public static void WriteToRegistryKey(string key, string value, object data)
        {
            // CreateSubKey returns the key opened for writing, creating it and any missing parent
            // keys first when absent.
            using (RegistryKey rk = GetBaseKey(key).CreateSubKey(GetSubKeyString(key)))
            {
                // Handle (Default) references
                if ("(Default)".Equals(value))
                    value = null;

                // SetValue infers the registry type from the runtime type of data, for example int
                // becomes DWORD and string becomes String.
                rk.SetValue(value, data);
            }
        }

        /// <summary>
        /// Writes to a given registry key and value
        /// </summary>
        /// <param name="key">The registry key</param>
        /// <param name="value">The registry value. If "(Default)" is given, then the (Default) key value will be written</param>
        /// <param name="data">The data to write for the given registry key and value</param>
        /// <param name="registryType">The type of the registry value</param>
        public static void WriteToRegistryKey(string key, string value, object data, RegistryType registryType)
        {
            using (RegistryKey rk = GetBaseKey(key).CreateSubKey(GetSubKeyString(key)))
            {
                // Handle (Default) references
                if ("(Default)".Equals(value))
                    value = null;

                // The cast relies on RegistryType members sharing the numeric values of
                // RegistryValueKind.
                rk.SetValue(value, data, (RegistryValueKind)registryType);
            }
        }

        [SecurityCritical]
        [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
        internal static bool Is64BitOperatingSystem()
        {
            // Method 1 = check if we are in a 64 bit process
            bool is64BitProcess = IntPtr.Size == 8;

            // Method 2 = on Windows XP or later, check if the process runs under WOW64
            bool isWindowsXPOrLater = (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1) || Environment.OSVersion.Version.Major >= 6;
            // 5.1 is the first version where WOW64 exists; older versions go straight to the
            // 32-bit result.
            if (isWindowsXPOrLater)
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    bool isWow64;

                    // If the native check reports failure, the OS is treated as 32-bit even from a
                    // 64-bit process.
                    if (!NativeMethods.IsWow64Process(p.Handle, out isWow64))
                    {
                        return false;
                    }

                    // A 64-bit process implies a 64-bit OS, and a 32-bit process under WOW64 means
                    // the same.
                    return (is64BitProcess || isWow64);
                }
            }
            else
            {
                // We are definitely running on a 32 bit OS.
                return false;
            }
        }
    }
}
