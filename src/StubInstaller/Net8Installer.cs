/*
 * Installs a Windows service, a kernel driver, a broker agent and a health service, together with
 * a private .NET 8 runtime, and undoes the work when a required step fails. Install first tries a
 * single zip package. If that fails, it downloads the shared libraries and then each main file
 * separately. With files in place it checks for the runtime, fetching one archive and falling back
 * to per-file downloads. It then installs the driver and the service, and only when both succeed
 * the broker agent and health service. The serviceExists and driverExists flags from the caller
 * let the download steps skip work already done.
 */
using StubInstaller.Constants;
using StubInstaller.Models;
using StubInstaller.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace StubInstaller
{
    /// <summary>
    /// Holds no state; every server address it builds starts with Config.UpdateURL followed by
    /// "/repository/".
    /// </summary>
    internal class Net8Installer
    {
        /// <summary>
        /// Returns true only when the files, the runtime, the driver and the service are all in
        /// place. The broker agent and health service are attempted afterwards, but their outcome
        /// never changes the result. Any false result ends in Installer.Uninstall.
        /// </summary>
        public static bool Install(bool serviceExists, bool driverExists, bool healthServiceExists)
        {
            bool result = false;

            Log.Info("Installation of EvroRia started.");

            Functions.GetProxySetting();

            // A true result here skips both the shared library download and the per-file download
            // below. That includes the case where service and driver both already exist.
            if (DownloadEvroRiaZip(serviceExists, driverExists))
            {
                result = true;
            }
            else
            {
                FileService.ShowProgramFilesCounts();
                if (DownloadSharedBinaries())
                {
                    FileService.ShowProgramFilesCounts();

                    // This branch is reached only when the zip path failed, so serviceExists and
                    // driverExists are not both true here.
                    if (DownloadServices(serviceExists, driverExists))
                    {
                        result = true;
                    }
                    else
                    {
                        Log.Error("The EvroRia service and driver were not installed. For more details, please refer to the log file.");
                    }
                }
                else
                {
                    Log.Error("The .NET Shared libraries were not installed, so the service files were not installed. For more details, please refer to the log file.");
                }
            }

            FileService.ShowProgramFilesCounts();

            if (result)
            {
                // The runtime is checked only after the service files are in place, because its
                // archive is unpacked under AppPaths.ServiceFolderPath.
                if (!InstallDotNetRuntime())
                {
                    Log.Error("The .NET runtime was not installed. For more details, please refer to the log file.");
                    result = false;
                }
            }

            if (result)
            {
                // Because of &&, the service is not installed when the driver step returns false,
                // and either failure causes a rollback.
                if (InstallDriver(driverExists) && InstallService(serviceExists))
                {
                    // The broker agent's return value is discarded and the health service method
                    // returns nothing, so neither can trigger the rollback below.
                    InstallBrokerAgent();
                    InstallHealthService(healthServiceExists);
                }
                else
                {
                    result = false;
                }
            }

            if (result == false)
            {
                Log.Warning("Rolling back installation.");
                Thread.Sleep(2000);

                // Runs after any failed stage, including one that left files or services partly
                // installed.
                Installer.Uninstall();
            }

            return result;
        }


        /// <summary>
        /// Attempts to Install healthservice.exe as Service.
        /// </summary>
        internal static void InstallHealthService(bool healthServiceExists)
        {
            // Every exception is logged and swallowed; with no return value, the caller cannot
            // tell whether the health service was installed.
            try
            {
                // Uses the first main file flagged as the health service; if none is listed, the
                // method returns before touching any existing service.
                var mainFile = EvroRiaFileManager.GetMainFiles().FirstOrDefault(f => f.IsHealthService);
                if (mainFile == null)
                {
                    Log.Warning("Healthservice file not found.");
                    return;
                }

                if (!Directory.Exists(mainFile.DirectoryPath))
                {
                    Directory.CreateDirectory(mainFile.DirectoryPath);
                }

                if (healthServiceExists)
                {
                    // Old Health Service should be uninstalled even if the files are not downloaded.
                    ServiceHelper.StopAndDeleteService(Config.HealthServiceName);
                }

                Log.Info("Installing Health Service");

                // Removes the stale executable so the download writes a fresh copy; this happens
                // after any old service has been removed.
                if (File.Exists(mainFile.RunningFileFullPath))
                {
                    File.Delete(mainFile.RunningFileFullPath);
                }

                // On a failed download the method returns without creating the service, so a
                // machine that had a health service is left without one.
                if (Downloader.DownloadFile($"{Config.UpdateURL}/repository/{Config.Version}/{SysInfo.CPU}/{mainFile.UpdateFileName}", mainFile) == false)
                {
                    return;
                }

                Thread.Sleep(1000);

                // For a path C:\A B\h.exe this yields binPath= "\"C:\A B\h.exe\"" start=
                // "delayed-auto". The escaped inner quotes keep the path quoted in the registered
                // command line, so spaces in it are handled. The service starts automatically
                // after a delay at boot.
                string binPath = "binPath= \"\\\"" + mainFile.RunningFileFullPath + "\\\"\" start= \"delayed-auto\"";
                // Asks the service control manager for three restart actions, each delayed 60000
                // ms (60 seconds), with a failure-count reset period of 0.
                string failure = "actions=restart/60000/restart/60000/restart/60000 reset=0";

                Functions.RunSCCommand(SCCommand.Create, Config.HealthServiceName, binPath);
                Functions.RunSCCommand(SCCommand.Failure, Config.HealthServiceName, failure);

                // The service is started only if the executable is actually on disk after the
                // download.
                if (File.Exists(mainFile.RunningFileFullPath))
                {
                    ServiceHelper.StartService(Config.HealthServiceName);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Attempts to download EvroRia files. only if not already exists
        /// </summary>
        static bool DownloadServices(bool serviceExists, bool driverExists)
        {
            // With both service and driver already present there is nothing to fetch.
            if (serviceExists && driverExists)
            {
                return true;
            }

            Log.Info("Downloading services.");

            foreach (EvroRiaFile file in EvroRiaFileManager.GetMainFiles())
            {
                try
                {
                    // The remediator and health service are skipped here; the health service is
                    // downloaded by InstallHealthService. The files of an existing service are
                    // skipped only while they are still in place.
                    if (file.IsRemediator || file.IsHealthService || (file.IsService && serviceExists && file.RunningFileExist) || (file.IsDriver && driverExists))
                    {
                        continue;
                    }

                    // An existing copy is deleted before each download so the new file replaces
                    // it.
                    if (File.Exists(file.RunningFileFullPath))
                    {
                        if (file.IsDriver)
                        {
                            try
                            {
                                // takeown /a hands ownership to the Administrators group and
                                // icacls then grants that group full control, so the delete below
                                // can proceed on a protected driver file. Errors from either
                                // command are ignored; if the delete still fails, its exception
                                // reaches the outer catch.
                                Functions.RunCommand("takeown /f \"" + file.RunningFileFullPath + "\" /a", "file path takeown");
                                Functions.RunCommand("icacls \"" + file.RunningFileFullPath + "\" /grant administrators:F", "file path icacls,grant");
                            }
                            catch
                            {
                            }
                        }

                        File.Delete(file.RunningFileFullPath);
                    }

                    string fileName = file.UpdateFileName;
                    string cpuVersion = $"{Config.Version}/{SysInfo.CPU}";

                    if (SysInfo.OS.Version.Major < 10)
                    {
                        if (file.RunningFileName.StartsWith("api-ms-win-") || file.RunningFileName.StartsWith("ucrtbase"))
                        {
                            fileName = file.RunningFileNameOnServer + ".bin";
                            cpuVersion = $"DotNetRuntimes/ucrt/{SysInfo.CPU}";
                        }
                    }
                    // A download that returns false stops the loop even for an optional file;
                    // IsOptional is honoured only when an exception is thrown.
                    if (!Downloader.DownloadFile($"{Config.UpdateURL}/repository/{cpuVersion}/{fileName}", file))
                    {
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    if (file.IsOptional)
                    {
                        Log.Warning($"Failed to download update file '{file.UpdateFileName}' from path '{Config.Version}', but the file is optional. Skipping this file and proceeding with update process.");
                        continue;
                    }


                    Log.Exception($"Couldn't download '{file.UpdateFileName}'.", ex);
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Attempts to install EvroRiaDriver.sys.
        /// </summary>
        internal static bool InstallDriver(bool driverExists)
        {
            try
            {
                // When the caller reports no driver, the status is taken as NotFound without
                // querying. An existing driver in any other state is left as it is.
                ServiceStatus status = driverExists ? ServiceHelper.GetServiceStatus("EvroRiaDriver") : ServiceStatus.NotFound;

                try
                {
                    if (status == ServiceStatus.NotFound)
                    {
                        Log.Info("Installing Driver");

                        // The whole point of this inf based on the extension is to prevent updating outside of a UAC.
                        Functions.RunCommand($"{Environment.SystemDirectory}\\RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection DefaultInstall 128 {AppPaths.ServiceFolderPath}\\EvroRiaDriver.inf", "TLDriver rundll32 install");
                        if (!File.Exists(AppPaths.DriverSysPath))
                        {
                            File.Copy(AppPaths.DriverAppPath, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception($"Unable to install driver.", ex);
                    return false;
                }

                // Declared outside the try so the catch can log the address; it stays empty if the
                // failure comes before the address is built.
                string serverUrl = "";
                try
                {
                    // This runs whether or not the install branch above was taken, so an existing
                    // driver whose .sys file has vanished is re-fetched straight into
                    // AppPaths.DriverSysPath.
                    if (!File.Exists(AppPaths.DriverSysPath))
                    {
                        Log.Warning("Driver file is missing, redownloading");
                        serverUrl = $"{Config.UpdateURL}/repository/{Config.Version}/{SysInfo.CPU}/EvroRiaDriver_sys.bin";
                        if (!Downloader.DownloadFile(serverUrl, AppPaths.DriverSysPath, "", "", false, false))
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception($"Failure to download driver. ServerUrl: {serverUrl}.", ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Also reached when the driver was already installed and its file present.
            Log.Info("Driver Installed");
            return true;
        }


        /// <summary>
        /// Attempts to install EvroRiaService.exe.
        /// </summary>
        internal static bool InstallService(bool serviceExists)
        {
            try
            {
                // As with the driver, a false serviceExists skips the status query and forces
                // creation.
                ServiceStatus status = serviceExists ? ServiceHelper.GetServiceStatus("EvroRiaService") : ServiceStatus.NotFound;

                if (status == ServiceStatus.NotFound)
                {
                    Log.Info("Installing Service");
                    // Auto start with a quoted executable path, so the service starts at boot.
                    string binPath = "binPath= \"\\\"" + AppPaths.ServicePath + "\\\"\" start= \"auto\" DisplayName= \"EvroRia Service\"";
                    // Restart immediately (0 ms) on failure. With one action listed, the service
                    // control manager repeats it for later failures.
                    string failure = "reset= 0 actions= restart/0";
                    string description = "\"Stops unauthorized software from running\"";

                    Functions.RunSCCommand(SCCommand.Create, "EvroRiaService", binPath);
                    Functions.RunSCCommand(SCCommand.Failure, "EvroRiaService", failure);
                    Functions.RunSCCommand(SCCommand.Description, "EvroRiaService", description);
                    // The service is started only when newly created; an existing service is
                    // neither restarted nor reconfigured, and the method still returns true.
                    ServiceHelper.StartService("EvroRiaService");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception("Couldn't install EvroRiaService.", ex);
                return false;
            }
        }

        /// <summary>
        /// Attempts to install the Broker Agent service.
        /// </summary>
        static bool InstallBrokerAgent()
        {
            try
            {
                // For configured versions below 10.99.0 the broker agent is not part of the
                // install, and the method reports success.
                if (!Config.IsVersionAtLeast(10, 99, 0))
                {
                    return true;
                }

                // Unlike the driver and service steps, this always queries the real status. The
                // agent is registered with demand start and is not started here.
                if (ServiceHelper.GetServiceStatus("EvroRiaBrokerAgent") == ServiceStatus.NotFound)
                {
                    Log.Info("Installing Broker Agent");
                    string binPath = "binPath= \"\\\"" + AppPaths.BrokerAgentPath + "\\\"\" start= \"demand\" DisplayName= \"EvroRia Broker Agent\"";
                    string failure = "reset= 0 actions= restart/0";
                    string description = "\"Connects to the EvroRia Broker server and registers the local server to receive and listen for incoming connections.\"";

                    Functions.RunSCCommand(SCCommand.Create, "EvroRiaBrokerAgent", binPath);
                    Functions.RunSCCommand(SCCommand.Failure, "EvroRiaBrokerAgent", failure);
                    Functions.RunSCCommand(SCCommand.Description, "EvroRiaBrokerAgent", description);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception("Couldn't install EvroRiaBrokerAgent.", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the runtime already validates. Otherwise it downloads one archive for
        /// the CPU, unpacks it and moves each listed file into place. If anything in that path
        /// fails, it re-fetches the whole runtime file list one file at a time.
        /// </summary>
        static bool InstallDotNetRuntime()
        {
            if(DoesDotNetRuntimeExist())
            {
                Log.Info(".Net runtime has already been installed.");
                return true;
            }

            Log.Info("Installing .Net runtimes.");
            bool result = true;
            // For CPU x64 the archive goes to {ServiceFolderPath}\x64.zip and is unpacked into
            // {ServiceFolderPath}\x64.
            string runtimeFilesFolderName = SysInfo.CPU.ToLower();
            string runtimeFilesfolderPath = Path.Combine(AppPaths.ServiceFolderPath, runtimeFilesFolderName);
            string compressedFolderName = $"{runtimeFilesFolderName}.zip";
            string compressedfilePath = Path.Combine(AppPaths.ServiceFolderPath, compressedFolderName);

            List<string> invalidFiles = new List<string>();

            try
            {
                if (!Directory.Exists(EvroRiaFileManager.SharedCoreLibsPath))
                {
                    Directory.CreateDirectory(EvroRiaFileManager.SharedCoreLibsPath);
                }

                if (!Directory.Exists(EvroRiaFileManager.SharedDesktopLibsPath))
                {
                    Directory.CreateDirectory(EvroRiaFileManager.SharedDesktopLibsPath);
                }

                // The runtime version 8.0.8 appears here and again in the per-file addresses of
                // InstallRuntimeFiles; the two must match.
                if ( DownloadRuntime(compressedFolderName, "8.0.8", compressedfilePath) ) 
                {
                    if( FileService.DecompressFile(compressedfilePath, runtimeFilesfolderPath))
                    {
                        // The archive must contain {cpu}\Microsoft.Netcore.App and
                        // {cpu}\Microsoft.WindowsDesktop.App. If either is missing, GetFiles
                        // throws, and the catch below routes to the per-file fallback.
                        string[] corefileNames = Directory.GetFiles(Path.Combine(runtimeFilesfolderPath, SysInfo.CPU.ToLower(), @"Microsoft.Netcore.App"), "*.*", SearchOption.AllDirectories);
                        string[] desktopfileNames = Directory.GetFiles(Path.Combine(runtimeFilesfolderPath, SysInfo.CPU.ToLower(), @"Microsoft.WindowsDesktop.App"), "*.*", SearchOption.AllDirectories);

                        Log.Info($"Decompressed CoreFiles count: {corefileNames.Length}; DesktopFiles count: {desktopfileNames.Length}");

                        foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetRuntimeCoreFiles())
                        {
                            // Matches by a case-insensitive name ending in
                            // {RunningFileNameOnServer}.bin anywhere in the unpacked tree; the
                            // first match wins.
                            string fileName = corefileNames.FirstOrDefault(f => f.EndsWith($"{fileInfo.RunningFileNameOnServer}.bin", StringComparison.OrdinalIgnoreCase));
                            
                            Log.Debug($"Verifying {fileInfo.RunningFileNameOnServer}.bin was found in: {fileName}");

                            if (! Downloader.IsFileValid(fileName, fileInfo.UpdateFileName, false))
                            {
                                invalidFiles.Add(fileInfo.UpdateFileName);
                                result = false;
                            }
                            else if (! File.Exists(fileInfo.RunningFileFullPath) 
                                && ! FileService.FileMove(fileName, fileInfo.RunningFileFullPath))
                            {
                                result = false;
                            }
                        }

                        foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetRuntimeDesktopFiles())
                        {
                            string fileName = desktopfileNames.FirstOrDefault(f => f.EndsWith(fileInfo.RunningFileNameOnServer + ".bin", StringComparison.OrdinalIgnoreCase));

                            Log.Debug($"Verifying {fileInfo.RunningFileNameOnServer}.bin was found in: {fileName}");

                            if (!Downloader.IsFileValid(fileName, fileInfo.UpdateFileName, false))
                            {
                                invalidFiles.Add(fileInfo.UpdateFileName);
                                result = false;
                            }
                            else if (!File.Exists(fileInfo.RunningFileFullPath) && !FileService.FileMove(fileName, fileInfo.RunningFileFullPath))
                            {
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Couldn't download and decompress runtime files.", ex);
                result = false;
            }
            finally
            {
                // Runs on success, failure and exception alike, so neither the archive nor the
                // unpacked folder stays behind.
                if (File.Exists(compressedfilePath))
                {
                    File.Delete(compressedfilePath);
                }

                if (Directory.Exists(runtimeFilesfolderPath))
                {
                    Directory.Delete(runtimeFilesfolderPath, true);
                }
            }

            FileService.ShowProgramFilesCounts();

            // Covers both a failed archive path and files that failed validation.
            if (!result || invalidFiles.Count > 0)
            {
                string missingOrInvalidFiles = string.Empty;
                if(invalidFiles.Count > 0)
                {
                    missingOrInvalidFiles = $"{Environment.NewLine}Invalid or missing files: {string.Join(",", invalidFiles)}";
                }

                Log.Warning($"Failed to download or fully decompress .Net runtime. {missingOrInvalidFiles} {Environment.NewLine} Attempting to download and install each missed file individually.");

                // The whole combined runtime list is passed, not just the invalid names, and its
                // result replaces the archive result.
                result = InstallRuntimeFiles(EvroRiaFileManager.CombinedRuntimeFiles);
                FileService.ShowProgramFilesCounts();
            }

            return result;
        }

        /// <summary>
        /// True only when both shared runtime folders exist and every file in CombinedRuntimeFiles
        /// validates. An empty list counts as valid.
        /// </summary>
        private static bool DoesDotNetRuntimeExist() 
        {
            var coreLibsFolderExists = Directory.Exists(EvroRiaFileManager.SharedCoreLibsPath);
            var desktopLibsFolderExists = Directory.Exists(EvroRiaFileManager.SharedDesktopLibsPath);
            var verifyFiles = EvroRiaFileManager.CombinedRuntimeFiles.All(f => Downloader.IsFileValid(f.RunningFileFullPath, f.UpdateFileName, true));

            bool result = coreLibsFolderExists && desktopLibsFolderExists && verifyFiles;

            if (!result)
            {
                var missingFolders = !coreLibsFolderExists ? "Missing CoreLibs folder. " : string.Empty;
                missingFolders += !desktopLibsFolderExists ? "Missing DesktopLibs folder. " : string.Empty;
                // When the desktop folder is missing, invalid files are not reported separately,
                // since the folder message already explains the failure.
                missingFolders += (!verifyFiles && desktopLibsFolderExists) ? "Invalid Files. " : string.Empty;

                Log.Info($"DotNet Core not found. {missingFolders}");
            }
            
            return result;
        }
        /// <summary>
        /// Deletes any stale copy first and fetches
        /// {UpdateURL}/repository/dotnetruntimes/{runtimeVersion}/{compressedFileName}. For
        /// example, 8.0.8 with x64.zip gives .../dotnetruntimes/8.0.8/x64.zip. Exceptions are
        /// logged and turned into false.
        /// </summary>
        private static bool DownloadRuntime(string compressedFileName, string runtimeVersion, string destinationPath)
        {
            try
            {
                string serverPath = $"{Config.UpdateURL}/repository/dotnetruntimes/{runtimeVersion}/{compressedFileName}";

                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                Log.Info($"Downloading .Net Runtime package: '{compressedFileName}'.");

                return Downloader.DownloadFile(serverPath, destinationPath, "", "", false, false);
            }
            catch (Exception ex)
            {
                Log.Exception($"File: '{compressedFileName}' couldn't be downloaded.", ex);
                return false;
            }
        }

        /// <summary>
        /// Attempts to download EvroRia required libraries.
        /// </summary>
        public static bool DownloadSharedBinaries()
        {
            // Creates the shared library folder before any file is written into it.
            if (!Directory.Exists(EvroRiaFileManager.SharedLibsPath))
            {
                Directory.CreateDirectory(EvroRiaFileManager.SharedLibsPath);
            }
            
            Log.Info("Downloading Shared libraries.");
            foreach (EvroRiaFile file in EvroRiaFileManager.GetSharedFiles())
            {
                try
                {
                    // A false return stops the loop even for an optional file; only a thrown
                    // exception is skipped for optional files.
                    if (!Downloader.DownloadFile($"{Config.UpdateURL}/repository/{Config.Version}/{SysInfo.CPU}/{file.UpdateFileName}", file))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception($"File: '{file.UpdateFileName}' couldn't be downloaded.", ex);
                    if (!file.IsOptional)
                    {
                        return false;
                    }

                }
            }

            return true;
        }
        /// <summary>
        /// Returns false at the first file that fails, unless the failure is an exception on an
        /// optional file.
        /// </summary>
        public static bool InstallRuntimeFiles(IEnumerable<EvroRiaFile> files)
        {
            // Declared outside the loop so the catch can name the file that failed.
            string ServerFileName = string.Empty;

            Log.Info("Downloading .Net runtime files.");

            foreach (EvroRiaFile file in files)
            {
                try
                {

                    // Files whose directory path contains "netcore.app" come from the NETCore.App
                    // folder, and all others come from WindowsDesktop.App. The match ignores case.
                    ServerFileName = $"Microsoft.{((file.DirectoryPath.ToLower().Contains("netcore.app")) ? "NETCore" : "WindowsDesktop")}.App/{file.RunningFileNameOnServer}.bin";
                    
                    // For CPU x64 and a core file f this fetches
                    // {UpdateURL}/repository/DotNetRuntimes/8.0.8/x64/Microsoft.NETCore.App/f.bin.
                    if (!Downloader.DownloadFile($"{Config.UpdateURL}/repository/DotNetRuntimes/8.0.8/{SysInfo.CPU}/{ServerFileName}", file))
                    {
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    Log.Exception($"File: '{ServerFileName}' couldn't be downloaded.", ex);
                    if (!file.IsOptional)
                    {
                        return false;
                    }

                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when the zip path has done the work or none is needed, and false to make
        /// the caller fall back to per-file downloads.
        /// </summary>
        private static bool DownloadEvroRiaZip(bool serviceExists, bool driverExists)
        {
            // With both pieces already installed, the service folder is left untouched.
            if(serviceExists && driverExists)
            {

                return true;
            }

            try
            {

                // The whole service folder is removed first, so any earlier partial install is
                // wiped before unpacking.
                if (Directory.Exists(AppPaths.ServiceFolderPath))
                {
                    Directory.Delete(AppPaths.ServiceFolderPath, true);
                }

                // The archive is held in a subfolder of the service folder named after the version
                // and the lowercase CPU.
                string tempFolder = Path.Combine(AppPaths.ServiceFolderPath, $"evroria_{Config.Version}_{SysInfo.CPU.ToLower()}");
                string tempFile = Path.Combine(tempFolder, "evroria.zip");

                // The server file name puts the CPU before the version, unlike the temporary
                // folder name.
                string zipFileName = $"evroria_{SysInfo.CPU}_{Config.Version}.zip";
                string serverPath = $"{Config.UpdateURL}/repository/{Config.Version}/{zipFileName}";

                // If the service executable is present, the zip step reports success without
                // downloading.
                if (File.Exists(AppPaths.ServicePath))
                {
                    Log.Debug($"File ({AppPaths.ServicePath}) already exists so will not download EvroRia Zip file: {zipFileName}");

                    return true;
                }

                Log.Info($"Downloading EvroRia ZIP file: '{zipFileName}'.");
                if (!Downloader.DownloadFile(serverPath, tempFile, "", "", false, false))
                {
                    Directory.Delete(tempFolder, true);

                    Log.Warning($"Failed to install EvroRia from ZIP file.");
                    return false;
                }

                // If decompression fails, the temp folder stays in place and the caller falls back
                // to downloading the files one by one.
                if (FileService.DecompressFile(tempFile, AppPaths.ServiceFolderPath))
                {
                    Directory.Delete(tempFolder, true);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}
