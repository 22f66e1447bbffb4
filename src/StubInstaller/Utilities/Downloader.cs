/*
 * Fetches update files over HTTP and checks each one against SHA-256 values from the API server.
 * DownloadFile first accepts an existing valid file, makes sure the target folder exists, then
 * tries up to three downloads, each checked by IsFileValid. IsFileValid fills a process-wide
 * checksum cache on first use through PrepareFileShaCache, which asks GetFileListSha256FromServer
 * for the current version's files and for the r8.0.8 runtime files. The cache and the list of
 * created folders are both static and last for the whole process.
 */
using StubInstaller.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace StubInstaller.Utilities
{
    public class Downloader
    {
        /// <summary>
        /// Folders already created or found, so each path is checked on disk only once per process.
        /// </summary>
        private static List<string> _createdFolders = new List<string>();
        /// <summary>
        /// Keys are .bin update names compared case-insensitively; once any entry is present, the
        /// cache is never reloaded.
        /// </summary>
        private static Dictionary<string, string> _fileListSha256 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private const int DownloadAttempts = 3;

        /// <summary>
        /// UpdateFileName serves as the checksum key, so the lookup uses the server-side name
        /// rather than the local one.
        /// </summary>
        public static bool DownloadFile(string url, EvroRiaFile file)
        {
            return DownloadFile(url, file.RunningFileFullPath, file.UpdateFileName, file.DirectoryPath, file.IsOptional);
        }

        public static bool DownloadFile(string url, string filePath, string downloadFile = "", string directoryPath = "", bool isOptional = false, bool isSilent = false)
        {
            // A file already on disk that passes the check is kept without downloading; one whose
            // hash differs is deleted inside IsFileValid here.
            if (IsFileValid(filePath, downloadFile, true))
                return true;

            if (!IsDirectoryCreated(directoryPath, filePath))
            {
                Log.Debug($"Directory unavailable: {directoryPath}");
                return false;
            }

            Log.Debug($"Downloading: {url}");
            // Each attempt overwrites filePath. A download with the wrong hash is deleted by
            // IsFileValid before the next try, and exceptions are logged rather than thrown.
            for (int i = 1; i <= DownloadAttempts; i++)
            {
                var errorMsg = $"File: '{url}' couldn't be downloaded. Attempt: {i}";
                try
                {
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(url, filePath);
                        Log.Debug($"Downloaded file: {filePath}");
                    }

                    if (IsFileValid(filePath, downloadFile, isSilent))
                        return true;

                    if (isSilent)
                        Log.Debug(errorMsg);
                    else
                        Log.Warning(errorMsg);
                }
                catch (Exception ex)
                {
                    Log.Exception(errorMsg, ex);
                }
            }
            if (isOptional)
            {
                Log.Warning($"Failed to download update file '{downloadFile}' from path '{url}', but the file is optional. " +
                    $"Skipping this file and proceeding with install process.");
            }
            // After three failures an optional file still reports true so the install continues; a
            // required file reports false.
            return isOptional;
        }
        /// <summary>
        /// A blank directoryPath is taken from filePath; any failure while creating the folder is
        /// logged and reported as false.
        /// </summary>
        private static bool IsDirectoryCreated(string directoryPath, string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directoryPath))
                    directoryPath = Path.GetDirectoryName(filePath);

                if (!_createdFolders.Contains(directoryPath))
                {
                    if (!Directory.Exists(directoryPath))
                        Directory.CreateDirectory(directoryPath);
                    _createdFolders.Add(directoryPath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception("Unable to set up directory: " + directoryPath, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the file exists and the cache has no entry for its name, an entry
        /// without a value, or a matching hash. Returns false when the path is blank, the cache
        /// cannot load, the file is missing, or the hash differs, and in the last case the file is
        /// deleted. The cache loads before the existence test, so even a missing file triggers the
        /// first server query.
        /// </summary>
        public static bool IsFileValid(string filePath, string fileName, bool isSilent = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    Log.Error($"File path not provided: {filePath}");
                    return false;
                }
                if (!PrepareFileShaCache())
                    return false;

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = Path.GetFileName(filePath);
                    Log.Debug($"IsValid filename not provided so assuming: {fileName}");
                }
                if (File.Exists(filePath))
                {
                    var localSha256 = OverrideTool.Crypto.GetFileSha256Checksum(filePath);
                    var fileNameBin = PrepareFileName(fileName);

                    if (_fileListSha256.ContainsKey(fileNameBin))
                    {
                        var serverSha256 = _fileListSha256[fileNameBin];
                        if (!serverSha256.HasValue())
                        {
                            Log.Debug($"File sha unavailable: {fileNameBin}");
                            return true;
                        }
                        if (serverSha256.Equals(localSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Debug($"File sha matched: {fileNameBin} - {serverSha256}");
                            return true;
                        }

                        Log.Error($"File '{fileNameBin}' SHA: {localSha256} does not match source file SHA: '{serverSha256}'. Deleting it.");
                        File.Delete(filePath);
                    }
                    else
                    {
                        Log.Debug($"File sha NOT found: {fileNameBin} - {localSha256}");
                        return true;
                    }
                }
                else if (!isSilent)
                {
                    Log.Warning($"File not found: '{filePath}'");
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Error checking sha for " + filePath, ex);
            }

            return false;
        }

        /// <summary>
        /// Turns a local name into its cache key: BrokerAgent.exe becomes brokeragent_exe.bin,
        /// while a name already ending in .bin is only lowercased. The .bin test is case-sensitive.
        /// </summary>
        private static string PrepareFileName(string fileName)
        {
            if (!fileName.EndsWith(".bin"))
            {
                return (fileName.Replace(".", "_") + ".bin").ToLower();
            }
            else
            {
                return fileName.ToLower();
            }
        }

        /// <summary>
        /// Returns true at once when the cache holds anything, and false only when Config.Version
        /// is blank. Main files, plus shared files from version 10.2.0 on, are queried under
        /// Config.Version. The combined runtime files are queried under r8.0.8 only from 10.2.0 on;
        /// otherwise the empty list sends no request. It returns true even when nothing loaded, and
        /// then the next call queries the server again.
        /// </summary>
        private static bool PrepareFileShaCache()
        {
            if (_fileListSha256.Count > 0)
                return true;

            if (string.IsNullOrWhiteSpace(Config.Version))
            {
                Log.Warning($"Version not available to get SHA Cache.");
                return false;
            }
            Log.Debug($"Getting SHAs for: {Config.Version} and r8.0.8");
            var unsharedFiles = EvroRiaFileManager.GetMainFiles();
            if (Config.IsVersionAtLeast(10, 2, 0))
            {
                unsharedFiles.AddRange(EvroRiaFileManager.GetSharedFiles());
            }

            foreach (var item in GetFileListSha256FromServer(
                                        unsharedFiles.Select(f => f.UpdateFileName).ToList(),
                                        Config.Version
                        ))
            {
                _fileListSha256[item.Key] = item.Value;
            }

            var r8Files = GetFileListSha256FromServer(
                                        (Config.IsVersionAtLeast(10, 2, 0) 
                                            ? EvroRiaFileManager.CombinedRuntimeFiles 
                                            : new List<EvroRiaFile>())
                                        .Select(f => f.UpdateFileName).ToList(),
                                        "r8.0.8");
            foreach (var item in r8Files)
            {
                _fileListSha256[item.Key] = item.Value;
            }

            // Adds the requested main and shared files to the runtime entries actually received,
            // so the figure is only a rough comparison for the log.
            var expectedFilesCount = unsharedFiles.Count + r8Files.Count;
            Log.Info($"SHA Cache loaded count: {_fileListSha256.Count} / expected count: {expectedFilesCount}");
            return true;
        }

        /// <summary>
        /// Returns an empty dictionary without any request when there are no names. Otherwise it
        /// sends a GET with a fresh random computerId and a ten-minute timeout. Headers carry the
        /// update path, the distinct names as JSON, CPU, OS type and Config.Version, and AuthKey is
        /// OverrideTool.Crypto.GenerateSHA256 of the update path joined with the hash code of the
        /// current local time.
        /// </summary>
        protected static Dictionary<string, string> GetFileListSha256FromServer(IEnumerable<string> filenames, string updatePath)
        {
            var endpoint = $"{Config.APIUrl}/api/GetFileListSha256?computerId={Guid.NewGuid()}";
            var newItems = new Dictionary<string, string>();

            if (filenames.Count() == 0)
                return newItems; // Skip, no files to process. 

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Timeout = 600000;
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Headers.Add("AuthKey", OverrideTool.Crypto.GenerateSHA256(updatePath + DateTime.Now.GetHashCode()));
                request.Headers.Add("UpdatePath", updatePath);
                request.Headers.Add("Filenames", JsonHelper.SerializeObject(filenames.Distinct().ToList()));
                request.Headers.Add("CPU", SysInfo.CPU);
                request.Headers.Add("OSType", "1");
                request.Headers.Add("TLVersion", Config.Version);
                request.ContentLength = 0;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader readStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            // Parses a flat JSON object by hand: escaped quotes are unescaped, the
                            // outer braces trimmed, then pairs are split on commas and colons with
                            // quotes trimmed. So {"a_exe.bin":"AB12"} yields key a_exe.bin and
                            // value AB12. Keys and values must therefore contain no comma or
                            // colon.
                            var s = readStream.ReadToEnd().Replace(@"\""", "\"");
                            // strip { }
                            if (!string.IsNullOrEmpty(s) && s.StartsWith("{") && s.EndsWith("}"))
                            {
                                s = s.Trim(new char[] { '{', '}' });
                                foreach (var c in s.Split(new char[] { ',' }))
                                {
                                    var a = c.Split(new char[] { ':' });
                                    // Keys keep the server's casing here, while the cache they are
                                    // copied into compares case-insensitively; a later duplicate
                                    // key overwrites an earlier one.
                                    newItems[a[0].Trim(new char[] { '"' })] = a[1].Trim(new char[] { '"' });
                                }
                            }
                        }
                    }

                    if (response.StatusCode != HttpStatusCode.OK || newItems.Count == 0)
                    {
                        Log.Warning($"Unable to get Sha256 = {endpoint}. Status: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Request and parse exceptions are logged, and whatever pairs were parsed before
                // the failure are returned.
                Log.Exception("Error getting Sha256 = " + endpoint, ex);
            }
            return newItems;
        }
    }
}
