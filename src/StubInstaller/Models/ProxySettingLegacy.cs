/*
 * Proxy setting holding only a URL, with no bypass data.
 */
namespace StubInstaller.Models
{
    public class ProxySettingLegacy
    {
        public string Url { get; set; }
    }
}
