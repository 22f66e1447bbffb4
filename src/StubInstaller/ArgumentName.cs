/*
 * Defines lowercase string constants that name installer arguments, so every place that matches or
 * builds an argument uses the same spelling.
 */
namespace StubInstaller
{
    internal class ArgumentName
    {
        public const string InstallKey = "installkey";
        public const string Company = "company";
        public const string GroupName = "groupname";
        public const string Key = "key";
        public const string Version = "version";
        public const string Rmm = "rmm";
        public const string Uninstall = "uninstall";
        public const string ServiceName = "servicename";
        public const string AuthKey = "authkey";
        public const string Email = "email";
        public const string TimeZone = "timezone";
        public const string ApiUrl = "apiurl";
        public const string CoreUrl = "coreurl";
        /// <summary>
        /// CustomValue and CustomValues differ only by the trailing s, so matching against them has
        /// to be exact, not by prefix.
        /// </summary>
        public const string CustomValue = "customvalue";
        public const string CustomValues = "customvalues";
        public const string RelayURL = "relayurl";
        public const string Instance = "instance";
        public const string ProxySetting = "proxysetting";
        public const string ProxySettingURL = "proxysettingurl";
        public const string ProxyServers = "proxyservers";
        public const string UpdateURL = "updateurl";
        /// <summary>
        /// Inside this class the name Log refers to this constant and hides the Log class, so
        /// logging from here would need the qualified name.
        /// </summary>
        public const string Log = "log";
        public const string Dev = "dev";
        public const string Debug = "debug";
    }
}
