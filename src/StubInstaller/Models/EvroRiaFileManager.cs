/*
 * Lists the agent's files as EvroRiaFile objects, grouped into main, shared and runtime sets, all
 * under the service folder except HealthService.exe. The runtime sets use the fixed 8.0.8 folders
 * and EvroRiaFile.CreateRuntimeFile, and the others use the plain constructor.
 */
using System.Collections.Generic;
using System.Linq;

namespace StubInstaller.Models
{
    /// <summary>
    /// The files of a current agent. Each Get method returns a new list, so callers may add to
    /// it. The runtime folders are written with backslashes, because EvroRiaFile picks the server
    /// names by them.
    /// </summary>
    public static class EvroRiaFileManager
    {
        /// <summary>
        /// These three are set once, the first time the class is used, so they keep the value
        /// AppPaths.ServiceFolderPath had at that moment.
        /// </summary>
        public static string SharedLibsPath { get; } = AppPaths.ServiceFolderPath;
        public static string SharedCoreLibsPath { get; } = AppPaths.ServiceFolderPath + @"\shared\microsoft.netcore.app\8.0.8";
        public static string SharedDesktopLibsPath { get; } = AppPaths.ServiceFolderPath + @"\shared\microsoft.windowsdesktop.app\8.0.8";

        public static List<EvroRiaFile> GetMainFiles()
        {
            // Fourteen files sit in the service folder; HealthService.exe is added after them
            // because it lies in its own folder, making fifteen in all.
            var files = new[] { "EvroRiaService.exe", "EvroRiaService.dll", "EvroRiaDriver.sys", "EvroRiaDriver.inf", "BrokerAgent.exe",
                                "EvroRiaTray.exe", "EvroRiaConsent.exe", "EvroRiaElevationui.exe", "EvroRiaBits.dll", "EvroRiaRemediator.exe",
                                "ucrtbase.dll", "api-ms-win-crt-runtime-l1-1-0.dll", "api-ms-win-crt-heap-l1-1-0.dll", "api-ms-win-crt-string-l1-1-0.dll" }
                .Select(f => new EvroRiaFile(AppPaths.ServiceFolderPath, f)).ToList();
            files.Add(new EvroRiaFile(AppPaths.HealthServiceFolderPath, "HealthService.exe"));
            return files;
        }

        public static List<EvroRiaFile> GetSharedFiles()
        {
            // SharedLibsPath is the service folder itself, so these files land beside the main
            // files.
            return new[] { "Newtonsoft.Json.dll", "System.Data.SQLite.dll", "SQLite.Interop.dll" }
                .Select(f => new EvroRiaFile(SharedLibsPath, f)).ToList();
        }

        public static List<EvroRiaFile> GetRuntimeCoreFiles()
        {
            return new[] { "coreclr.dll", "hostpolicy.dll", "System.Private.CoreLib.dll", "System.Runtime.dll" }
                .Select(f => EvroRiaFile.CreateRuntimeFile(SharedCoreLibsPath, f)).ToList();
        }

        public static List<EvroRiaFile> GetRuntimeDesktopFiles()
        {
            return new[] { "PresentationFramework.dll", "System.Windows.Forms.dll", "WindowsBase.dll" }
                .Select(f => EvroRiaFile.CreateRuntimeFile(SharedDesktopLibsPath, f)).ToList();
        }

        public static List<EvroRiaFile> CombinedRuntimeFiles
        {
            // Each read builds both lists anew and joins them, core files first: four plus three
            // gives seven.
            get { return GetRuntimeCoreFiles().Concat(GetRuntimeDesktopFiles()).ToList(); }
        }
    }
}
