/*
 * Reads, writes and deletes Windows registry values, using the 64-bit registry view everywhere
 * except in GetLocalMachineRegValue. Most methods act on the instance's SubKey under
 * HKEY_LOCAL_MACHINE, which the constructor sets, while the methods that take a hive act on
 * whatever hive and path are passed in. The read methods and SetRegValue swallow every exception
 * and return an empty string or do nothing; the create and delete methods let exceptions reach the
 * caller.
 */
using System;
using System.Linq;

namespace Core.RegistryHelper
{
    public class RegistryHelper
    {
        private const string CompanyName = "Telmevo Software";
        private const string ProductName = "Telmevo Server Agent";
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE used by GetRegValue, SetRegValue and
        /// SetRegKeyValueIfNotExists.
        /// </summary>
        private string SubKey = @"SOFTWARE\Telmevo Software\Telmevo Server Agent";

        public RegistryHelper()
        {
            SubKey = @"SOFTWARE\Telmevo Software\Telmevo Server Agent";
        }

        /// <summary>
        /// The given path replaces the default as is, with no check for null or empty.
        /// </summary>
        public RegistryHelper(string subKey)
        {
            SubKey = subKey;
        }

        public string GetRegValue(string entryName)
        {
            return GetSystemRegValue(SubKey, entryName);
        }

        public string GetSystemRegValue(string subKey, string entryName)
        {
            try
            {
                string result = string.Empty;

                // Registry64 reads the 64-bit view even from a 32-bit process, so the lookup is
                // not redirected to the WOW6432Node branch.
                using (var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    using (var rk = localKey.OpenSubKey(subKey))
                    {
                        if (rk != null)
                        {
                            // A missing value yields null, which the return turns into an empty
                            // string, so callers cannot tell a missing key, a missing value, an
                            // empty value or an access error apart.
                            result = rk.GetValue(entryName)?.ToString();
                            rk.Close();
                        }
                    }
                }
                return result ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public void SetRegValue(string entryName, string value)
        {
            try
            {
                using (var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    // Opened writable; if the key does not exist nothing is created and the write
                    // is silently skipped, unlike SetRegKeyValueIfNotExists.
                    using (var rk = localKey.OpenSubKey(SubKey, true))
                    {
                        if (rk != null)
                        {
                            rk.SetValue(entryName, value);
                            rk.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void SetRegKeyValueIfNotExists(string entryName, string value)
        {
            using var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            var rk = localKey.OpenSubKey(SubKey, true);
            if (rk == null)
            {
                // CreateSubKey creates every missing level of the path and returns the key
                // writable.
                rk = localKey.CreateSubKey(SubKey);
            }

            // Only a missing value is written; an existing one, even an empty string, is kept, so
            // repeated calls leave the first value in place.
            if (rk.GetValue(entryName) == null)
            {
                rk.SetValue(entryName, value);
            }
            rk.Close();
        }

        public void SetRegKeyValue(Microsoft.Win32.RegistryHive registryHive, string configSubKey, string entryName, string value)
        {
            using var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(registryHive, Microsoft.Win32.RegistryView.Registry64);
            var rk = localKey.OpenSubKey(configSubKey, true);
            if (rk == null)
            {
                rk = localKey.CreateSubKey(configSubKey);
            }

            // A string argument is stored as a string value and replaces any existing value of
            // that name.
            rk.SetValue(entryName, value);
            rk.Close();
        }

        public void DeleteRegistry(Microsoft.Win32.RegistryHive registryHive, string configSubKey)
        {
            using var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(registryHive, Microsoft.Win32.RegistryView.Registry64);
            using (var rk =
                localKey.OpenSubKey(configSubKey, true))
            {
                // Opening first makes deleting an absent key a no-op, since DeleteSubKeyTree
                // throws when the key is missing.
                if (rk != null)
                {
                    localKey.DeleteSubKeyTree(configSubKey);
                }
            }
        }

        public void DeleteRegistryValueIfExists(Microsoft.Win32.RegistryHive registryHive, string configSubKey, string entryName)
        {
            using var localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(registryHive, Microsoft.Win32.RegistryView.Registry64);
            using (var rk =
                localKey.OpenSubKey(configSubKey, true))
            {
                // Checking the value names first avoids the exception DeleteValue raises for a
                // name that is not present.
                if (rk != null && rk.GetValueNames().Contains(entryName))
                {
                    rk.DeleteValue(entryName);
                }
            }
        }

        public string GetLocalMachineRegValue(string subKey, string entryName)
        {
            try
            {
                string result = string.Empty;
                // Registry.LocalMachine uses the process's default view, so a 32-bit process reads
                // the redirected 32-bit branch here, unlike GetSystemRegValue.
                using var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
                if (rk == null)
                {
                    result = string.Empty;
                }
                else
                {
                    result = rk.GetValue(entryName)?.ToString();
                }

                return result ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
