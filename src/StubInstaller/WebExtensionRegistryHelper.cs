/*
 * Reads a JSON list of browser policies from HKLM\SOFTWARE\EvroRia and removes each Chrome or Edge
 * entry from that browser's ExtensionInstallForcelist policy key. When nothing else is left in
 * that key, the whole key is deleted. A missing key, a missing value or unparsable JSON ends the
 * run early. Errors are logged rather than thrown. The registry view chosen once is passed on, so
 * reads and deletes use the same view.
 */
using Microsoft.Win32;
using StubInstaller.Utilities;
using System;
using System.Collections.Generic;

namespace StubInstaller
{
    /// <summary>
    /// Used to control the web control extensions. For Chrome and Edge.
    /// </summary>
    public static class WebExtensionRegistryHelper
    {
        private const string ChromePolicyPath = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
        private const string EdgePolicyPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";

        public static void RemoveWebControlExtensions()
        {
            string registryPath = @"SOFTWARE\EvroRia";
            string keyName = "WebControlBrowserPolicyKeyNames";
            List<BrowserPolicy> browserPolicies = new List<BrowserPolicy>();

            Log.Info("RemoveWebControlExtensions()");
            try
            {
                // On a 64-bit OS the 64-bit view is forced, so a 32-bit process reaches SOFTWARE
                // itself instead of being redirected to WOW6432Node.
                var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                {
                    using (RegistryKey key = hklm.OpenSubKey(registryPath, false))
                    {
                        if (key == null)
                        {
                            Log.Warning("Registry key not found.");
                            return;
                        }

                        object value = key.GetValue(keyName);
                        // An absent value is a normal outcome meaning nothing was installed, so it
                        // is logged as info rather than as a warning.
                        if (value == null)
                        {
                            Log.Info("Registry value not found. WebControlExtensions not installed.");
                            return;
                        }

                        // Parse
                        try
                        {
                            // The deserializer may return null, and the null check below then
                            // skips all processing.
                            browserPolicies = JsonHelper.DeserializeObject<List<BrowserPolicy>>(value.ToString());
                        }
                        catch (Exception ex)
                        {
                            Log.Exception("JSON Parse Error:", ex);
                            return;
                        }
                    }
                }

                // Process
                if (browserPolicies != null)
                {
                    // This is reassigned on every iteration before use, because unknown types hit
                    // continue first.
                    string policyPath = "";
                    foreach (var browserPolicy in browserPolicies)
                    {
                        // A BrowserType of "1" maps to Chrome and "2" maps to Edge; any other is skipped.
                        if (browserPolicy.BrowserType == "1")
                        {
                            policyPath = ChromePolicyPath;
                        }
                        else if (browserPolicy.BrowserType == "2")
                        {
                            policyPath = EdgePolicyPath;
                        }
                        else
                        {
                            continue;
                        }
                        // Example: an entry {"BrowserType":"2","EnforceListKeyName":"3"} removes
                        // the value named "3" from the Edge forcelist key.
                        DeleteBrowserPolicyIfExists(browserPolicy.EnforceListKeyName, policyPath, registryView);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "RemoveWebControlExtensions");
            }
            finally
            {
                // This runs even on the early returns above, so every run logs an end line.
                Log.Info("RemoveWebControlExtensions() ended.");
            }
        }

        private static void DeleteBrowserPolicyIfExists(string valueToDelete, string policyPath, RegistryView registryView)
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                {
                    // The key is opened writable because DeleteValue needs it; deleting the whole
                    // key goes through the hklm parent instead.
                    using (var specificPolicyKey = hklm.OpenSubKey(policyPath, true)) 
                    {
                        if (specificPolicyKey == null)
                        {
                            return; // Policy path does not exist
                        }

                        // Check if the specified value exists
                        var valueNames = specificPolicyKey.GetValueNames();
                        // The key is deleted when its value names are [], [""], [target] or ["",
                        // target]. A leftover default value does not keep the key alive, and the
                        // key goes even if the target was never there. Order matters: [target, ""]
                        // falls to the else branch, and only target is removed.
                        if (valueNames.Length == 0 || 
                            (valueNames.Length == 1 && (string.IsNullOrEmpty(valueNames[0]) || valueNames[0] == valueToDelete))
                            || (valueNames.Length == 2 && string.IsNullOrEmpty(valueNames[0]) && valueNames[1] == valueToDelete))
                        {
                            // If no values or only the specified value, delete the specificPolicyKey
                            hklm.DeleteSubKey(policyPath);
                        }
                        else
                        {
                            // Any other entries stay in place; only the named value is removed.
                            if (specificPolicyKey.GetValue(valueToDelete) != null)
                            {
                                specificPolicyKey.DeleteValue(valueToDelete, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is caught here, so the loop in RemoveWebControlExtensions carries on
                // with the next policy.
                Log.Exception(ex, "DeleteBrowserPolicyIfExists");
            }
        }
    }

    /// <summary>
    /// Deserialize json to.
    /// </summary>
    public class BrowserPolicy
    {
        /// <summary>
        /// Only the strings "1" (Chrome) and "2" (Edge) are acted on.
        /// </summary>
        public string BrowserType { get; set; }
        /// <summary>
        /// Name of the value to remove from the forcelist key.
        /// </summary>
        public string EnforceListKeyName { get; set; }
    }
}
