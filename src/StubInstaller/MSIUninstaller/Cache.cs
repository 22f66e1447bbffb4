/*
 * Shared store for one product's cleanup: Removers fills and deletes from these, and
 * UninstallProduct clears them first.
 */
using System.Collections.Generic;
using StubInstaller.MSIUninstaller.Models;
namespace StubInstaller.MSIUninstaller
{
    public static class Cache
    {
        public static List<FileItem> FileItems { get; set; } = new List<FileItem>();
        public static List<RegistryItem> RegistryItems { get; set; } = new List<RegistryItem>();
        /// <summary>
        /// Used as a set of directory paths; each value is 1.
        /// </summary>
        public static Dictionary<string, int> DirectoryItems { get; private set; } = new Dictionary<string, int>();
        public static void Clear()
        {
            FileItems.Clear();
            RegistryItems.Clear();
            DirectoryItems.Clear();
        }
    }
}
