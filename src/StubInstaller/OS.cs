using Microsoft.Win32;
using System;

namespace StubInstaller
{
    /// <summary>
    /// Provides the Windows version with its revision filled in from the registry.
    /// </summary>
    public sealed class OS
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OS"/> class.
        /// </summary>
        internal OS()
        {
        }

        /// <summary>
        /// Gets the version of the Windows operating system.
        /// </summary>
        /// <returns>A <see cref="Version"/> containing the version of the Windows operating system.</returns>
        public Version Version
        {
            get
            {
                var version = Environment.OSVersion.Version;
                var revision = version.Revision;

                // The revision is taken from the registry UBR only when the runtime reports it as
                // 0.
                if (revision == 0)
                {
                    revision = UBR;
                }

                return new Version(version.Major, version.Minor, version.Build, revision);
            }
        }

        /// <summary>
        /// Gets the UBR (Update Build Revision) of the Windows operating system from the registry.
        /// </summary>
        /// <returns>A <see cref="int"/> containing build UBR</returns>
        private static int UBR
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (key != null)
                        {
                            // A missing UBR value yields 0. The cast expects the value to be
                            // stored as a DWORD.
                            return (int)(key.GetValue("UBR") ?? 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                // If the key is missing or cannot be read, the revision stays 0.
                return 0;
            }
        }
    }
}
