/*
 * Puts an older agent on the machine file by file and can take any agent off again. Each Install
 * method downloads its files from the update server through DownloadFiles, which stops at the
 * first failure. Only when every file has arrived does it hand the registration to Net8Installer
 * or write a Config setting. Uninstall first stops and deletes the services. It then clears the
 * Run value, browser policy entries, installer products, driver copies and the agent's folders,
 * and it logs failures through DeleteFolder or its own catch blocks instead of stopping.
 */
using Microsoft.Win32;
using StubInstaller.Models;
using StubInstaller.MSIUninstaller;
using StubInstaller.Utilities;
using System;
using System.IO;

namespace StubInstaller
{
    /// <summary>
    /// The install steps of an older agent, and the uninstall that also rolls back a failed
    /// install.
    /// </summary>
    public static class Installer
    {
        public static void InstallConfigFile(string version)
        {
            Log.Info("Installing config file");
            // The name is the service path with ".config" appended, as in
            // EvroRiaService.exe.config; the download result is not checked, so a failure shows
            // only as the error DownloadFiles logs.
            DownloadFiles(version, AppPaths.ServicePath + ".config");
        }

        public static void InstallEvroRiaDriver(string version)
        {
            Log.Info("Installing EvroRiaDriver");
            // The driver is registered only when both its binary and the .inf beside the service
            // have arrived; a failed download leaves the driver as it was.
            if (DownloadFiles(version, AppPaths.DriverAppPath, Path.Combine(AppPaths.ServiceFolderPath, "EvroRiaDriver.inf")))
            {
                Net8Installer.InstallDriver(false);
            }
        }

        public static void InstallEvroRiaService(string version)
        {
            Log.Info("Installing EvroRiaService");
            // All four files must arrive before the service is registered; since DownloadFiles
            // stops at the first failure, files after it are not fetched, while those before it
            // stay on disk.
            if (DownloadFiles(version, AppPaths.ServicePath, AppPaths.ConsentPath, AppPaths.ElevationUIPath, AppPaths.BitsDllPath))
            {
                Net8Installer.InstallService(false);
            }
        }

        public static void InstallEvroRiaTray(string version)
        {
            Log.Info("Installing EvroRiaTray");
            if (DownloadFiles(version, AppPaths.TrayPath))
            {
                // The quotes keep a path with spaces a single command; OlderAgentInstallsOnNet451
                // finds this quoted path under the Run key.
                Config.EvroRiaTrayStartup = "\"" + AppPaths.TrayPath + "\"";
            }
        }

        /// <summary>
        /// Removes the health service of its old name and folder, then installs the current one.
        /// </summary>
        public static void InstallHealthService()
        {
            // The service of the old name is stopped and deleted before its folder goes, so its
            // running files no longer block the deletion.
            ServiceHelper.StopAndDeleteService(Config.OldHealthServiceName);
            DeleteFolder(AppPaths.OldHealthServiceFolderPath);
            // The check for the current name runs after the old name is removed, so when both
            // names are the same it reports false.
            Net8Installer.InstallHealthService(ServiceHelper.IsServiceInstalled(Config.HealthServiceName));
        }

        /// <summary>
        /// Undoes what an install leaves, best effort: each failure is logged and the rest is still
        /// done. The settings under SOFTWARE\EvroRia stay.
        /// </summary>
        public static void Uninstall()
        {
            Log.Info("Uninstalling EvroRia.");
            // Services go first, so the driver, Run value and folders removed below are no longer
            // in use; StopAndDeleteService is called for each name, including both health service
            // names, whether or not that service exists.
            foreach (var service in new[] { "EvroRiaService", "EvroRiaBrokerAgent", Config.HealthServiceName, Config.OldHealthServiceName, "EvroRiaDriver" })
            {
                ServiceHelper.StopAndDeleteService(service);
            }
            Functions.DeleteDriver();
            try
            {
                // OpenSubKey returns null when the Run key is absent, which the ?. skips, and
                // DeleteValue with false does not throw for a missing value; only other failures,
                // such as lacking write access, reach the catch.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    k?.DeleteValue("EvroRiaTray", false);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, nameof(Uninstall));
            }
            WebExtensionRegistryHelper.RemoveWebControlExtensions();
            // No product or upgrade codes are known, so the products are found by name.
            MSIUninstall.CompleteMSIUninstall("", "", "", "", false);
            try
            {
                // Each folder whose name starts with evroriadriver.inf_ is deleted through
                // DeleteFolder; Windows matches the pattern without regard to case.
                if (Directory.Exists(AppPaths.DriverInfRepositoryFolderPath))
                {
                    foreach (var folder in Directory.GetDirectories(AppPaths.DriverInfRepositoryFolderPath, "evroriadriver.inf_*"))
                    {
                        DeleteFolder(folder);
                    }
                }
                // Both loops share one try, so a file that cannot be deleted ends this block and
                // leaves the remaining files, but the folder deletions below still run.
                if (Directory.Exists(AppPaths.DriversEtcFolderPath))
                {
                    foreach (var file in Directory.GetFiles(AppPaths.DriversEtcFolderPath, "EvroRia*"))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, nameof(Uninstall));
            }
            // Each folder is deleted on its own through DeleteFolder, so one that fails, for
            // example because a file is still open, does not keep the others.
            foreach (var folder in new[] { AppPaths.ServiceFolderPath, AppPaths.HealthServiceFolderPath, AppPaths.OldHealthServiceFolderPath, AppPaths.ProgramDataFolderPath, AppPaths.AppDataLocalFolderPath, AppPaths.AppDataRoamingFolderPath })
            {
                DeleteFolder(folder);
            }
            Log.Info("EvroRia uninstalled.");
        }

        /// <summary>
        /// Downloads each file of an older agent from the version's folder on the update server.
        /// </summary>
        private static bool DownloadFiles(string version, params string[] paths)
        {
            // Example: version 9.5.0 and the tray path give the folder and file name of an
            // EvroRiaFile, whose UpdateFileName is fetched from
            // {UpdateURL}/repository/9.5.0/{CPU}/. With no paths the method returns true.
            foreach (var path in paths)
            {
                var file = new EvroRiaFile(Path.GetDirectoryName(path), Path.GetFileName(path));
                if (!Downloader.DownloadFile($"{Config.UpdateURL}/repository/{version}/{SysInfo.CPU}/{file.UpdateFileName}", file))
                {
                    Log.Error($"Couldn't download '{file.UpdateFileName}'.", nameof(DownloadFiles));
                    // Returning at the first failure skips the remaining files; those already
                    // downloaded are not removed.
                    return false;
                }
            }
            return true;
        }

        private static void DeleteFolder(string folder)
        {
            try
            {
                // A missing folder is passed over without a log line; Delete with true removes the
                // contents too, and any failure is logged and swallowed so callers go on.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                    Log.Info("Deleted " + folder, nameof(DeleteFolder));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, nameof(DeleteFolder));
            }
        }
    }
}
