/*
 * Installs or repairs the product's service, driver, health service and tray. It leaves early when
 * the service and driver are both running or the key check fails, then fetches the proxy setting,
 * creates the service config file if missing and removes a startup shortcut. Each existing
 * component that is stopped gets one start attempt; one that still won't start is stopped and
 * deleted. If the service or driver stays registered with its binary present, the install aborts;
 * otherwise missing parts are reinstalled, and the tray and health service are always installed
 * last.
 */
using StubInstaller.Utilities;
using System.IO;
using System;

namespace StubInstaller
{
    class Net451Installer
    {
        /// <summary>
        /// The three flags come from the caller; serviceExists and driverExists are updated below
        /// after repair attempts and decide what gets reinstalled.
        /// </summary>
        public static void Install(bool serviceExists, bool driverExists, bool healthServiceExists)
        {
            // An already running service and driver only get the health service refreshed; any
            // other existing service or driver goes through the checks further down.
            if(serviceExists && ServiceHelper.GetServiceStatus("EvroRiaService") == Constants.ServiceStatus.Running
               && ServiceHelper.GetServiceStatus("EvroRiaDriver") == Constants.ServiceStatus.Running)
            {
                Log.Info("Service Already Installed");
                Installer.InstallHealthService();
                return;
            }
            
            // Without an install key, an API key equal to this literal pattern (compared
            // case-insensitively) stops the install.
            if (string.IsNullOrEmpty(Config.InstallKey) && Config.ApiKey.ToLower() == "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx")
            {
                Log.Error("Invalid uniqueidentifier provided");
                return;
            }

            var delayedStartRequired = false;

            // Stores the fetched proxy in Config.ProxySetting; nothing in this method applies it
            // to outgoing requests.
            Functions.GetProxySetting();

            if (!File.Exists(AppPaths.ServicePath + ".config"))
            {
                Installer.InstallConfigFile(Config.Version);
            }
            if(File.Exists(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk"))
            {
                File.Delete(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk");
            }
            if (serviceExists)
            {
                if (ServiceHelper.GetServiceStatus("EvroRiaService") == Constants.ServiceStatus.Running)
                {
                    Log.Warning("EvroRiaService already installed");
                }
                else
                {
                    // One start attempt; if the service is still not running afterwards it is
                    // removed so it can be reinstalled cleanly.
                    ServiceHelper.StartService("EvroRiaService", 30000);
                    if (ServiceHelper.GetServiceStatus("EvroRiaService") != Constants.ServiceStatus.Running)
                    {
                        ServiceHelper.StopAndDeleteService("EvroRiaService");
                        // Re-checked because deletion may not take effect at once; a service that
                        // stays registered with its executable present cannot be reinstalled now,
                        // so the run ends as failed.
                        serviceExists = ServiceHelper.IsServiceInstalled("EvroRiaService");
                        if (serviceExists && File.Exists(AppPaths.ServicePath))
                        {
                            Log.Warning("EvroRiaService already installed but failed to start");
                            delayedStartRequired = true;
                        }
                        else
                        {
                            // Treated as absent, so the service is reinstalled further down.
                            serviceExists = false;
                        }
                    }
                    else
                    {
                        Log.Info("EvroRiaService already installed");
                    }
                }
            }
            if (driverExists)
            {
                if (ServiceHelper.GetServiceStatus("EvroRiaDriver") == Constants.ServiceStatus.Running)
                {
                    Log.Info("EvroRiaDriver already installed");
                }
                else
                {
                    ServiceHelper.StartService("EvroRiaDriver", 30000);
                    if (ServiceHelper.GetServiceStatus("EvroRiaDriver") != Constants.ServiceStatus.Running)
                    {
                        ServiceHelper.StopAndDeleteService("EvroRiaDriver");
                        // Same repair rule as the service, but checked against the driver .sys
                        // file.
                        driverExists = ServiceHelper.IsServiceInstalled("EvroRiaDriver");
                        if (driverExists && File.Exists(AppPaths.DriverSysPath))
                        {
                            Log.Warning("EvroRiaDriver already installed but failed to start");
                            delayedStartRequired = true;
                        }
                        else
                        {
                            driverExists = false;
                        }
                    }
                    else
                    {
                        Log.Info("EvroRiaDriver already installed");
                    }
                }
            }
            
            // A health service that won't start is only logged and does not set
            // delayedStartRequired; it is reinstalled at the end anyway.
            if(healthServiceExists)
            {
                if (ServiceHelper.GetServiceStatus(Config.HealthServiceName) == Constants.ServiceStatus.Running)
                {
                    Log.Info(Config.HealthServiceName + " already installed");
                }
                else
                {
                    ServiceHelper.StartService(Config.HealthServiceName, 30000);
                    if (ServiceHelper.GetServiceStatus(Config.HealthServiceName) != Constants.ServiceStatus.Running)
                    {
                        ServiceHelper.StopAndDeleteService(Config.HealthServiceName);
                        healthServiceExists = ServiceHelper.IsServiceInstalled(Config.HealthServiceName);
                        if (healthServiceExists)
                        {
                            Log.Warning(Config.HealthServiceName + " already installed but failed to start");
                        }
                    }
                    else
                    {
                        Log.Info(Config.HealthServiceName + " already installed");
                    }
                }
            }
            // Reached when the service or driver is stuck registered after a failed start; nothing
            // further is installed or changed.
            if (delayedStartRequired)
            {
                Log.Error("Install failed");
                return;
            }

            Functions.EnableMonitorMode();

            // Before a fresh driver install, leftover rule files are deleted; delete failures are
            // ignored so the install still proceeds.
            if (!driverExists)
            {
                try
                {
                    if (File.Exists(@"C:\Program Files\EvroRia\coreV5.json"))
                    {
                        File.Delete(@"C:\Program Files\EvroRia\coreV5.json");
                    }
                    if (File.Exists(Environment.SystemDirectory + @"\drivers\etc\EvroRiaCoreFileRules.db"))
                    {
                        File.Delete(Environment.SystemDirectory + @"\drivers\etc\EvroRiaCoreFileRules.db");
                    }
                }
                catch
                {

                }

                Installer.InstallEvroRiaDriver(Config.Version);
            }
            if (!serviceExists)
            {
                Installer.InstallEvroRiaService(Config.Version);
            }

            // Runs for every install that gets this far, whether or not the service or driver were
            // reinstalled.
            Installer.InstallEvroRiaTray(Config.Version);
            Installer.InstallHealthService();
        }
    }
}
