/*
 * Describes one file to update. From a folder and a file name, the constructor derives the full
 * local path, the server-side name and the .bin update name. It also flags the file as a runtime
 * binary, service, driver or similar kind, based on its name or folder. Downloader uses
 * RunningFileFullPath, UpdateFileName, DirectoryPath and IsOptional to fetch and verify the file.
 * The SHA-256 string properties are left for callers to fill.
 */
using System.IO;

namespace StubInstaller.Models
{
    public class EvroRiaFile
    {
        /// <summary>
        /// IsRuntimeBinary is set to true after the constructor has already built UpdateFileName,
        /// so the netcore- or windowsdesktop- prefix appears only when folderPath itself contains
        /// shared\microsoft.
        /// </summary>
        public static EvroRiaFile CreateRuntimeFile(string folderPath, string fileName, bool isOptional = false)
        {
            return new EvroRiaFile(folderPath, fileName, isOptional) { IsRuntimeBinary = true };
        }

        public string RunningFileName { get; } = string.Empty;
        public string TmpNewFileSha256 { get; set; } = string.Empty;
        public string TmpNewFileFullPath { get; set; } = string.Empty;
        public string RunningFileSha256 { get; set; } = string.Empty;
        public string ServerFileSha256 { get; set; } = string.Empty;

        public EvroRiaFile(string folderPath, string fileName, bool isOptional = false)
        {
            RunningFileName = fileName;
            IsOptional = isOptional;
            DirectoryPath = folderPath;
            RunningFileNameOnServer = fileName.Replace(".", "_");
            RunningFileFullPath = Path.Combine(folderPath, fileName);
            IsBrokerAgent = fileName.Equals("BrokerAgent.exe", System.StringComparison.OrdinalIgnoreCase);
            IsRuntimeBinary = folderPath.ToLower().Contains(@"shared\microsoft.");
            IsService = fileName.Equals("evroriaservice.exe", System.StringComparison.OrdinalIgnoreCase)
                        || fileName.Equals("evroriaservice.dll", System.StringComparison.OrdinalIgnoreCase);
            IsDriver = fileName.Equals("evroriadriver.sys", System.StringComparison.OrdinalIgnoreCase);
            IsRemediator = fileName.Equals("evroriaremediator.exe", System.StringComparison.OrdinalIgnoreCase);
            IsHealthService = fileName.Equals("healthservice.exe", System.StringComparison.OrdinalIgnoreCase);

            // Every dot in the name becomes an underscore, and the folder is lowercased before the
            // runtime checks. For example, coreclr.dll under shared\Microsoft.NETCore.App gives
            // coreclr_dll and then netcore-coreclr_dll.bin, while BrokerAgent.exe in any other
            // folder gives BrokerAgent_exe.bin.
            UpdateFileName = RunningFileNameOnServer + ".bin";
            UpdateFileName = IsRuntimeBinary
                                 ? (folderPath.ToLower().Contains(@"shared\microsoft.netcore.app") ? "netcore-" : "windowsdesktop-") + UpdateFileName
                                 : UpdateFileName;
        }

        public bool IsOptional { get; }
        public string RunningFileFullPath { get; }
        public bool RunningFileExist
        {
            get { return File.Exists(RunningFileFullPath); }
        }
        public string RunningFileNameOnServer { get; }
        public string DirectoryPath { get; }
        public string UpdateFileName { get; }

        public bool IsRuntimeBinary { get; private set; }
        public bool IsBrokerAgent { get; }
        public bool IsService { get; }
        public bool IsRemediator { get; }
        public bool IsHealthService { get; }
        public bool IsDriver { get; set; }
    }
}
