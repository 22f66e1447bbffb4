/*
 * Proxy configuration: URL, bypass-on-local flag and bypass list, with LastUpdated starting at
 * today's UTC date at midnight.
 */
using System;

namespace StubInstaller.Models
{
    public class ProxySetting
    {
        public string Url { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow.Date;
        public bool BypassOnLocal { get; set; }
        public string[] BypassList { get; set; }

        public ProxySetting()
        {

        }
    }
}
