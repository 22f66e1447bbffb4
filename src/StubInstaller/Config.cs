/*
 * Holds installer configuration as static state. Endpoint URLs, version and keys live in memory,
 * while the install key, proxy settings and health service name are read from and written to the
 * product's HKLM registry key on every access, with no caching. It also writes the relay URL, a
 * single-entry API server list and the tray startup entry to the registry, and reads the API
 * server list back with a built-in fallback.
 */
using Microsoft.Win32;
using StubInstaller.Utilities;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using StubInstaller.Models;

namespace StubInstaller
{
    public class Config
    {
        public static string APIUrl { get; set; } = "https://api.agentfed.example/";
        public static string UpdateURL { get; set; } = "https://updates.agentvendor.example/";
        public static string CoreUrl { get; set; } = "https://core.agentvendor.example/";
        public static string Version { get; set; } = string.Empty;
        public static string RelayURL { get; set; } = string.Empty;
        public static bool LogToFile { get; internal set; } = false;
        /// <summary>
        /// Evaluated once when Config is first used, so one run logs to a single file under
        /// StubLogs beside the executable, stamped to the second.
        /// </summary>
        public static string LogFilePath { get; internal set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"StubLogs", $"log_{DateTime.Now:yyyyMMddHHmmss}.txt");
        public static string OldHealthServiceName { get; } = "HealthTService";
        public static string HealthServiceName
        {
            // Convert.ToString turns a null result into an empty string, and the setter writes
            // through at once, so the next get sees the new value.
            get => Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "HealthServiceName", "HealthTLService"));
            set => Reg.SetKey(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "HealthServiceName", value, RegistryValueKind.String);
        }

        public static bool IsVersionAtLeast(int requiredMajor, int requiredMinor, int requiredPatch = 0)
        {
            // Version 5.2 is padded to 5.2.0. An empty Version splits into one part and returns
            // false, and any parts after the third are ignored.
            var numbers = Version.Split('.').ToList();
            if (numbers.Count == 2)
            {
                numbers.Add("0");
            }
            // && binds tighter than ||, so this reads as major greater, or major equal and (minor
            // greater, or minor equal and patch at least the required one). Example: 6.1.4 against
            // (6,1,3) gives true, while against (6,2) the minor 1 < 2 gives false.
            return numbers.Count >= 3 && int.TryParse(numbers[0], out var major) && int.TryParse(numbers[1], out var minor) && int.TryParse(numbers[2], out var patch) && (major > requiredMajor || major == requiredMajor && (minor > requiredMinor || minor == requiredMinor && (patch > requiredPatch || patch == requiredPatch)));
        }

        public static string InstallKey
        {
            get => Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "GroupKey", string.Empty));
            set => Reg.SetKey(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "GroupKey", value, RegistryValueKind.String);
        }

        public static string ProxyServers
        {
            get => Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "ProxyServers", string.Empty));
            set => Reg.SetKey(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "ProxyServers", value, RegistryValueKind.String);
        }

        public static string ProxySetting
        {
            get => Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "ProxySetting", string.Empty));
            set => Reg.SetKey(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "ProxySetting", value, RegistryValueKind.String);
        }

        public static string EvroRiaTrayStartup
        {
            set
            {
                try
                {
                    // CreateSubKey opens the machine-wide Run key or creates it if missing, and
                    // failures are only logged.
                    using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        k.SetValue("EvroRiaTray", value, RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception($"EvroRiaTray", ex);
                }
            }
        }

        /// <summary>
        /// Held in memory only, not in the registry, and null until set.
        /// </summary>
        public static string ApiKey { get; set; }
        public static string ComputerId { get; set; }
        public static string AuthKey { get; set; }

        public static bool SetRelayURLRegistry()
        {
            var result = false;
            try
            {
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
                {
                    // The same URL is stored under both RelayURL and ProxyURL, and result becomes
                    // true only after both writes succeed.
                    k.SetValue("RelayURL", RelayURL, RegistryValueKind.String);
                    k.SetValue("ProxyURL", RelayURL, RegistryValueKind.String);
                }
                result = true;
            }
            catch (Exception ex)
            {
                Log.Exception($"RelayURLNotWriteRegistry", ex);
            }
            return result;
        }

        public static void SetAPIServersRegistry()
        {
            try
            {
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
                {
                    var APIServersList = new List<APIServer>();
                    // Replaces any stored list with one entry built from APIUrl at cost 100.
                    APIServersList.Add(new APIServer { name = APIUrl, cost = 100 });
                    k.SetValue("APIServers", JsonHelper.SerializeObject(APIServersList), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                Log.Exception($"APIServersNotWriteRegistry", ex);
            }
        }

        public static List<APIServer> APIServers
        {
            get
            {
                var apiServers = new List<APIServer>();
                try
                {
                    var data = Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "APIServers", string.Empty));
                    if (!string.IsNullOrEmpty(data))
                    {
                        // A JSON null deserializes to null, so ?? keeps the empty list and the
                        // fallback below applies.
                        apiServers = JsonHelper.DeserializeObject<List<APIServer>>(data) ?? apiServers;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                // An empty or unreadable list yields one built-in server at cost 10, so the
                // returned list always has at least one entry.
                if (apiServers.Count == 0)
                {
                    var api = new APIServer();
                    api.cost = 10;
                    api.name = "https://api.agentfed.example/";
                    apiServers.Add(api);
                }

                return apiServers;
            }
        }
    }
}
