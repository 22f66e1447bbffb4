/*
 * Reads the computer settings stored as JSON in a registry value under the product key and
 * deserializes them. The key is reopened on every access, and a missing key, an empty value or any
 * error returns null, with errors logged.
 */
using Microsoft.Win32;
using StubInstaller;
using StubInstaller.Utilities;
using System;

namespace OverrideTool
{
    internal static class RegistrySettings
    {
        public static ComputerSettings ComputerSetting
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false))
                    {
                        if (key != null)
                        {
                            // Convert.ToString turns the value into text before the empty check,
                            // and the "" default covers a missing value.
                            var data = Convert.ToString(key.GetValue("ComputerSettingsV6", ""));
                            if (!string.IsNullOrEmpty(data))
                            {
                                return JsonHelper.DeserializeObject<ComputerSettings>(data);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                return null;
            }
        }
    }
}
