/*
 * Parses the command line into a case-insensitive dictionary, copies the values into Config, picks
 * the API server and then either uninstalls or installs. The order matters: the logging switches
 * are applied before most lines are written, the API server is stored in the registry before the
 * uninstall branch, and the reachability check guards only the install. Versions from 10.2 go to
 * Net8Installer, and older ones need .NET Framework 4.5.1 and go to Net451Installer. Every
 * failure, including an exception, ends with exit code 1.
 */
using StubInstaller.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StubInstaller
{
    class Program
    {
        /// <summary>
        /// Takes name=value pairs and bare switches, names as in ArgumentName, matched whole and
        /// case-insensitively; a leading "/" or "-" may be given.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // The public fields of ArgumentName hold the accepted names; the given name is
                // lowercased before Contains, which compares exactly, so only lowercase field
                // values can match.
                var names = typeof(ArgumentName).GetFields().Select(f => (string)f.GetValue(null)).ToList();
                var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var arg in args)
                {
                    // TrimStart removes every leading slash or dash, and Split with a count of 2
                    // keeps any later "=" in the value: "/RelayURL=a=b" gives name RelayURL and
                    // value a=b, and "--log" gives log with no value.
                    var parts = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                    if (names.Contains(parts[0].ToLower()))
                    {
                        // A bare switch and "name=" both store an empty value, so switches are
                        // tested with ContainsKey rather than Value; a repeated name keeps its
                        // last value.
                        arguments[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
                    }
                    else
                    {
                        // Unknown names are warned about before LogToFile and ShowDebug are set
                        // below.
                        Log.Warning("Unknown argument: " + parts[0]);
                    }
                }
                // Gives an empty string for an absent name, so absent and empty values cannot be
                // told apart through it.
                string Value(string name) => arguments.TryGetValue(name, out var value) ? value : string.Empty;

                Config.LogToFile = arguments.ContainsKey(ArgumentName.Log);
                Log.ShowDebug = arguments.ContainsKey(ArgumentName.Debug);
                Log.Info("StubInstaller started with: " + string.Join(", ", arguments.Keys));

                if (Value(ArgumentName.InstallKey).HasValue()) Config.InstallKey = Value(ArgumentName.InstallKey);
                // Key, AuthKey and Version are always overwritten, with an empty string when
                // missing, while the settings around them keep their earlier Config value unless a
                // non-empty one is given.
                Config.ApiKey = Value(ArgumentName.Key);
                Config.AuthKey = Value(ArgumentName.AuthKey);
                Config.Version = Value(ArgumentName.Version);
                if (Value(ArgumentName.CoreUrl).HasValue()) Config.CoreUrl = Value(ArgumentName.CoreUrl);
                if (Value(ArgumentName.UpdateURL).HasValue()) Config.UpdateURL = Value(ArgumentName.UpdateURL);
                if (Value(ArgumentName.RelayURL).HasValue())
                {
                    Config.RelayURL = Value(ArgumentName.RelayURL);
                    Config.SetRelayURLRegistry();
                }
                // ContainsKey is used here, so an empty proxysetting= is still passed on and
                // stored.
                if (arguments.ContainsKey(ArgumentName.ProxySetting))
                {
                    Functions.SetProxySetting(Value(ArgumentName.ProxySetting));
                    Config.ProxySetting = Value(ArgumentName.ProxySetting);
                }
                if (Value(ArgumentName.ProxyServers).HasValue()) Config.ProxyServers = Value(ArgumentName.ProxyServers);
                if (Value(ArgumentName.ServiceName).HasValue()) Config.HealthServiceName = Value(ArgumentName.ServiceName);

                if (Value(ArgumentName.ApiUrl).HasValue())
                {
                    // The raw argument values are passed, not Config, so an install key that is
                    // not given here reaches ValidateAPI as empty even when Config holds one.
                    Config.APIUrl = Functions.ValidateAPI(Value(ArgumentName.ApiUrl), Value(ArgumentName.InstallKey), Value(ArgumentName.Key));
                }
                else if (arguments.ContainsKey(ArgumentName.Dev))
                {
                    Config.APIUrl = ApiHelper.DEV_API_PREFIX + ApiHelper.DEFAULT_API_DOMAIN;
                }
                else
                {
                    Config.APIUrl = ApiHelper.GetAPIServer();
                }
                // This runs before the uninstall branch, so an uninstall also stores the API
                // server, as DeploymentSettingsReachTheRegistry checks.
                Config.SetAPIServersRegistry();
                Log.Info("API: " + Config.APIUrl);

                if (arguments.ContainsKey(ArgumentName.Uninstall))
                {
                    Installer.Uninstall();
                    return 0;
                }

                // Uninstall has already returned above, so it needs no reachable server; an
                // install stops here with exit code 1.
                if (!Functions.IsOnline(Config.APIUrl))
                {
                    Log.Error("The API server is not reachable: " + Config.APIUrl);
                    return 1;
                }

                var serviceExists = ServiceHelper.IsServiceInstalled("EvroRiaService");
                var driverExists = ServiceHelper.IsServiceInstalled("EvroRiaDriver");
                var healthServiceExists = ServiceHelper.IsServiceInstalled(Config.HealthServiceName);
                // Example: version 10.99.0 is at least 10.2 and goes to Net8Installer, whose
                // result sets the exit code; 9.5.0 falls through to the .NET Framework check.
                if (Config.IsVersionAtLeast(10, 2))
                {
                    return Net8Installer.Install(serviceExists, driverExists, healthServiceExists) ? 0 : 1;
                }
                if (Functions.IsNet451())
                {
                    // This path reports 0 once Net451Installer.Install returns without throwing.
                    Net451Installer.Install(serviceExists, driverExists, healthServiceExists);
                    return 0;
                }
                Log.Error(".NET Framework 4.5.1 or later is required to install EvroRia version " + Config.Version);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, nameof(Main));
            }
            return 1;
        }
    }
}
