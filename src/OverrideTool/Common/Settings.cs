/*
 * Holds the fixed locations of the override code file and its folder, plus a lazily cached,
 * lowercased Program Files path and the product folder beneath it.
 */
using System;

namespace OverrideTool.Common
{
    public static class Settings
    {
        public const string OVERRIDE_CODE_FILE = @"c:\programdata\evroria\override.txt";
        public const string OVERRIDE_CODE_DIR = @"c:\programdata\evroria\";
        public const string OVERRIDE_TEST_FILE = "permCheck.txt";

        private static string _programFilesPath;

        public static string ProgramFilesPath
        {
            get
            {
                // The path is worked out on first read and then cached, and the check is for null
                // or empty, so an empty lookup result is retried on the next read.
                if (string.IsNullOrEmpty(_programFilesPath))
                {
                    try
                    {
                        // Trailing backslashes are trimmed so that callers can append a segment
                        // that starts with a backslash, as TLPath does, and the result is
                        // lowercased.
                        _programFilesPath = Environment
                            .GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\').ToLower();
                    }
                    catch
                    {
                        // Any failure in the folder lookup falls back to this fixed path.
                        _programFilesPath = @"c:\program files";
                    }
                }

                return _programFilesPath;
            }
        }

        private static string _tlPath;

        public static string TLPath
        {
            get
            {
                if (string.IsNullOrEmpty(_tlPath))
                {
                    // Built on ProgramFilesPath, so it inherits the lowercasing and the fallback,
                    // giving for example c:\program files\evroria.
                    _tlPath = ProgramFilesPath + @"\evroria";
                }

                return _tlPath;
            }
        }
    }
}
