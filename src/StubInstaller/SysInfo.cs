using System;

namespace StubInstaller
{
    /// <summary>
    /// Facts about the machine that the install paths and download URLs depend on.
    /// </summary>
    public static class SysInfo
    {
        public static string ProgramFilesPath { get; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// "X64" on a 64-bit OS, else "X86"; callers lowercase it where they need.
        /// </summary>
        public static string CPU { get; } = Environment.Is64BitOperatingSystem ? "X64" : "X86";

        public static OS OS { get; } = new OS();
    }
}
