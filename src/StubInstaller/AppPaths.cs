/*
 * Gathers the install locations of the service, health service, driver, helper executables and
 * data folders. The auto-properties are computed once, from SysInfo.ProgramFilesPath and
 * Environment.SystemDirectory, when the class is first used. The properties with get bodies are
 * evaluated again on every read, and the ProgramData paths are fixed constants.
 */
using System;
using System.IO;

namespace StubInstaller
{
    class AppPaths
    {
        /// <summary>
        /// Static initializers run in textual order, so ServiceFolderPath and
        /// HealthServiceFolderPath must stay above the paths combined from them, or Path.Combine
        /// would receive null and throw.
        /// </summary>
        public static string ServiceFolderPath { get; } = Path.Combine(SysInfo.ProgramFilesPath, "EvroRia");
        public static string ServicePath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaService.exe");
        public static string BrokerAgentPath { get; } = Path.Combine(ServiceFolderPath, "BrokerAgent.exe");

        public static string HealthServiceFolderPath { get; } = Path.Combine(SysInfo.ProgramFilesPath, "HealthTLService");
        public static string HealthServicePath { get; } = Path.Combine(HealthServiceFolderPath, "HealthService.exe");
        /// <summary>
        /// A fixed constant with a trailing backslash, unlike the other folder paths here.
        /// </summary>
        public const string OldHealthServiceFolderPath = @"C:\ProgramData\HealthTService\";

        public static string DriverAppPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaDriver.sys");
        /// <summary>
        /// Combines three parts into the system drivers folder, for example
        /// C:\Windows\System32\drivers\EvroRiaDriver.sys, while DriverAppPath is the copy in the
        /// service folder.
        /// </summary>
        public static string DriverSysPath { get; } = Path.Combine(Environment.SystemDirectory, "drivers", "EvroRiaDriver.sys");
        public static string DriverInfRepositoryFolderPath
        {
            get
            {
                return Environment.SystemDirectory + @"\DriverStore\FileRepository";
            }
        }
        public static string DriversEtcFolderPath
        {
            get
            {
                return Environment.SystemDirectory + @"\Drivers\etc";
            }
        }

        public static string ConsentPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaConsent.exe");
        public static string ElevationUIPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaElevationui.exe");
        public static string BitsDllPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaBits.dll");
        public static string TrayPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaTray.exe");
        public const string ProgramDataFolderPath = @"C:\ProgramData\EvroRia";
        public static string AppDataLocalFolderPath
        {
            get
            {
                // Resolved on each read, so the result depends on the account the process runs
                // under, for example …\AppData\Local\EvroRia.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\EvroRia";
            }
        }
        public static string AppDataRoamingFolderPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EvroRia";
            }
        }
    }
}
