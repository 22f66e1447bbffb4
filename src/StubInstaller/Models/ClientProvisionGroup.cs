/*
 * Pairs a TLVersion string with an InstallKey string; both start as null.
 */
namespace StubInstaller.Models
{
    public class ClientProvisionGroup
    {
        public string TLVersion { get; set; }
        public string InstallKey { get; set; }
    }
}
