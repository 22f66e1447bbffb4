/*
 * Record of one file: name, version, backup location and destination, each starting as an empty
 * string rather than null.
 */
namespace StubInstaller.MSIUninstaller.Models
{
    public class FileItem
    {
        public string FileName { get; set; } = string.Empty;
        public string FileVersion { get; set; } = string.Empty;

        public string FileBackupLocation { get; set; } = string.Empty;
        public string FileDestination { get; set; } = string.Empty;
    }
}
