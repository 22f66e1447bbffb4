/*
 * Record of one registry entry: hive, type, name and value as non-null strings, plus a
 * RegistryDeleteParent flag that starts false.
 */
namespace StubInstaller.MSIUninstaller.Models
{
    public class RegistryItem
    {
        public string RegistryHive { get; set; } = string.Empty;
        public string RegistryType { get; set; } = string.Empty;
        public string RegistryName { get; set; } = string.Empty;
        public string RegistryValue { get; set; } = string.Empty;
        public bool RegistryDeleteParent { get; set; }
    }
}
