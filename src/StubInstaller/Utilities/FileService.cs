/*
 * Small file-system helpers for the installer that log instead of throwing: a per-folder file
 * count, zip extraction and file moves, the last two returning false on failure.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace StubInstaller.Utilities
{
    public static class FileService
    {
        /// <summary>
        /// Logs how many files each of the agent's folders holds.
        /// </summary>
        public static void ShowProgramFilesCounts()
        {
            foreach (var folder in new[] { AppPaths.ServiceFolderPath, Models.EvroRiaFileManager.SharedCoreLibsPath, Models.EvroRiaFileManager.SharedDesktopLibsPath, AppPaths.HealthServiceFolderPath })
            {
                try
                {
                    // The count is recursive, so the service folder's number already includes the
                    // runtime files below it, which are counted again on their own lines; a
                    // missing folder counts as 0, and a failing folder is logged without stopping
                    // the others.
                    var count = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length : 0;
                    Log.Info($"{folder}: {count} files", nameof(ShowProgramFilesCounts));
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, nameof(ShowProgramFilesCounts));
                }
            }
        }

        public static bool DecompressFile(string zipFilePath, string folderPath)
        {
            try
            {
                // ExtractToDirectory creates the target folder if needed and throws when a file to
                // extract already exists there; files written before a failure are not removed
                // here.
                ZipFile.ExtractToDirectory(zipFilePath, folderPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception($"Unable to decompress {zipFilePath} to {folderPath}", ex, nameof(DecompressFile));
            }
            return false;
        }

        public static bool FileMove(string sourcePath, string destinationPath)
        {
            try
            {
                // File.Move throws when the destination exists, so this returns false rather than
                // replacing the file.
                File.Move(sourcePath, destinationPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception($"Unable to move {sourcePath} to {destinationPath}", ex, nameof(FileMove));
            }
            return false;
        }
    }
}
