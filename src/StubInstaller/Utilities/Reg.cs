/*
 * Reads and writes single registry values and logs failures instead of throwing. Both methods open
 * the hive in RegistryView.Default, which for a 32-bit process on 64-bit Windows is the redirected
 * 32-bit view.
 */
using Microsoft.Win32;
using System;

namespace StubInstaller.Utilities
{
    public static class Reg
    {
        /// <summary>
        /// Returns defaultValue when the key or value is missing or the read fails.
        /// </summary>
        public static object GetValue(RegistryHive hive, string path, string name, object defaultValue)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var key = baseKey.OpenSubKey(path, false))
                {
                    // A missing key falls through to defaultValue below; a missing value inside an
                    // existing key yields defaultValue from GetValue itself.
                    if (key != null)
                    {
                        return key.GetValue(name, defaultValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception($"Unable to read {path}\\{name}", ex, nameof(GetValue));
            }
            return defaultValue;
        }

        public static void SetKey(RegistryHive hive, string path, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it and any missing parents; a
                // failure is only logged, so callers cannot tell that the value was not written.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (var key = baseKey.CreateSubKey(path))
                {
                    key.SetValue(name, value, kind);
                }
            }
            catch (Exception ex)
            {
                Log.Exception($"Unable to write {path}\\{name}", ex, nameof(SetKey));
            }
        }
    }
}
