/*
 * Runs the programs end to end through Main inside a Machine, with a Repository serving the files,
 * and checks the files, services and registry values left behind. InstallArgs builds the common
 * install command line; versions from 10.2 take the current-agent path and older ones the .NET
 * Framework 4.5.1 path. Sha256 produces the hash form that the override test stores in the
 * registry.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EvroRia.Tests
{
    /// <summary>
    /// One test a job, each started the way a user starts it: the program's Main, with arguments.
    /// </summary>
    public class JobTests
    {
        internal static string[] InstallArgs(Repository repo, string version, params string[] extra)
        {
            // The update URL gets a trailing slash while the API URL does not; extra arguments go
            // after the four fixed ones.
            return new[] { "version=" + version, "installkey=GROUP-1", "apiurl=" + repo.Url, "updateurl=" + repo.Url + "/" }.Concat(extra).ToArray();
        }

        [Fact]
        public void CurrentAgentInstallsFromThePackage()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // 10.99.0 is at least 10.2, so this run takes the Net8Installer path.
                Assert.Equal(0, machine.Run("StubInstaller.exe", InstallArgs(repo, "10.99.0")));

                // machine.Output is shown when this first check fails, so the installer's log
                // explains the failure.
                Assert.True(File.Exists(machine.PathOf("EvroRia/EvroRiaService.dll")), machine.Output);
                // The runtime files land in EvroRiaFileManager's fixed 8.0.8 folders under the
                // service folder.
                Assert.True(File.Exists(machine.PathOf(@"EvroRia\shared\microsoft.netcore.app\8.0.8/coreclr.dll")));
                Assert.True(File.Exists(machine.PathOf(@"EvroRia\shared\microsoft.windowsdesktop.app\8.0.8/WindowsBase.dll")));
                Assert.True(File.Exists(machine.PathOf("drivers/EvroRiaDriver.sys")));
                // The broker agent is registered but left stopped; with no servicename argument
                // the health service appears as HealthTLService.
                Assert.Equal(new[] { "EvroRiaBrokerAgent:STOPPED", "EvroRiaService:RUNNING", "HealthTLService:RUNNING" }, machine.Services);
            }
        }

        [Fact]
        public void OlderAgentInstallsOnNet451()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // Without this Release value, as in OlderAgentNeedsNet451, the run ends with the
                // 4.5.1 error instead of installing.
                machine.SetValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 378675);

                // 9.5.0 is below 10.2, so the Net451Installer path is taken.
                Assert.Equal(0, machine.Run("StubInstaller.exe", InstallArgs(repo, "9.5.0")));

                Assert.True(File.Exists(machine.PathOf("EvroRia/EvroRiaService.exe.config")), machine.Output);
                Assert.True(File.Exists(machine.PathOf("drivers/EvroRiaDriver.sys")));
                Assert.Equal(new[] { "EvroRiaService:RUNNING", "HealthTLService:RUNNING" }, machine.Services);
                // The quoted tray path set by InstallEvroRiaTray reaches the Run key.
                Assert.Equal("\"EvroRia/EvroRiaTray.exe\"", machine.GetValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "EvroRiaTray"));

                // A stopped service is started again, and a missing driver installed again.
                var service = machine.PathOf("sc-table/EvroRiaService");
                // The service's file holds its state as state=RUNNING, so replacing that text
                // marks the service stopped for the next run.
                File.WriteAllText(service, File.ReadAllText(service).Replace("state=RUNNING", "state=STOPPED"));
                File.Delete(machine.PathOf("drivers/EvroRiaDriver.sys"));

                Assert.Equal(0, machine.Run("StubInstaller.exe", InstallArgs(repo, "9.5.0")));

                Assert.True(File.Exists(machine.PathOf("drivers/EvroRiaDriver.sys")), machine.Output);
                Assert.Equal(new[] { "EvroRiaService:RUNNING", "HealthTLService:RUNNING" }, machine.Services);
            }
        }

        [Fact]
        public void OlderAgentNeedsNet451()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // No Release value is set, so the .NET Framework check fails and nothing is
                // installed.
                Assert.Equal(1, machine.Run("StubInstaller.exe", InstallArgs(repo, "9.5.0")));

                Assert.Contains(".NET Framework 4.5.1 or later is required", machine.Output);
                Assert.Empty(machine.Services);
            }
        }

        [Fact]
        public void UninstallRemovesServicesFoldersAndWebControlPolicy()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                Assert.Equal(0, machine.Run("StubInstaller.exe", InstallArgs(repo, "10.99.0")));
                // Two entries are added to the policy list, but the stored
                // WebControlBrowserPolicyKeyNames names only entry 1, so uninstall must remove
                // that entry and keep entry 2.
                const string forcelist = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
                machine.SetValue(forcelist, "1", "ourextension;https://example.invalid/update");
                machine.SetValue(forcelist, "2", "otherextension;https://example.invalid/update");
                machine.SetValue(@"SOFTWARE\EvroRia", "WebControlBrowserPolicyKeyNames", "[{\"BrowserType\":\"1\",\"EnforceListKeyName\":\"1\"}]");

                // Uninstall is given no version or install key, only the API URL.
                Assert.Equal(0, machine.Run("StubInstaller.exe", "uninstall", "apiurl=" + repo.Url));

                Assert.Empty(machine.Services);
                Assert.False(Directory.Exists(machine.PathOf("EvroRia")), machine.Output);
                Assert.False(Directory.Exists(machine.PathOf("HealthTLService")));
                Assert.False(File.Exists(machine.PathOf("drivers/EvroRiaDriver.sys")));
                Assert.Null(machine.GetValue(forcelist, "1"));
                Assert.NotNull(machine.GetValue(forcelist, "2"));
                // The group key written by the install survives, since uninstall leaves the
                // settings under SOFTWARE\EvroRia.
                Assert.Equal("GROUP-1", machine.GetValue(@"SOFTWARE\EvroRia", "GroupKey"));
            }
        }

        [Fact]
        public void DeploymentSettingsReachTheRegistry()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // Names in mixed case with a "/", "-" or no prefix are all accepted; /Uninstall
                // ends the run right after the settings are stored, so nothing is downloaded.
                Assert.Equal(0, machine.Run("StubInstaller.exe", "InstallKey=GROUP-2", "/RelayURL=https://relay.example.invalid", "-ServiceName=HealthX",
                                            "APIURL=" + repo.Url, "ProxyServers=proxy1", "CustomValues=a", "/Uninstall"));

                Assert.Equal("GROUP-2", machine.GetValue(@"SOFTWARE\EvroRia", "GroupKey"));
                Assert.Equal("https://relay.example.invalid", machine.GetValue(@"SOFTWARE\EvroRia", "RelayURL"));
                // The relay URL is also found as ProxyURL.
                Assert.Equal("https://relay.example.invalid", machine.GetValue(@"SOFTWARE\EvroRia", "ProxyURL"));
                Assert.Equal("HealthX", machine.GetValue(@"SOFTWARE\EvroRia", "HealthServiceName"));
                Assert.Equal("proxy1", machine.GetValue(@"SOFTWARE\EvroRia", "ProxyServers"));
                // The stored API server name ends in a slash that the argument lacked, and it has
                // cost 100.
                Assert.Equal("[{\"name\":\"" + repo.Url + "/\",\"cost\":100}]", machine.GetValue(@"SOFTWARE\EvroRia", "APIServers"));
                // CustomValues is among the accepted names, so no warning is logged for it.
                Assert.DoesNotContain("Unknown argument", machine.Output);
            }
        }

        [Fact]
        public void LogFileAndDebugLinesFollowTheSwitches()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // A path under the repository server makes the reachability check fail; the
                // machine folder's name makes the log line unique among runs that share the log
                // folder.
                var unknownApi = repo.Url + "/" + Path.GetFileName(machine.Folder);

                // Without the log and debug switches no debug line is written.
                Assert.Equal(1, machine.Run("StubInstaller.exe", "apiurl=" + unknownApi));
                Assert.DoesNotContain("[DEBUG]", machine.Output);

                Assert.Equal(1, machine.Run("StubInstaller.exe", "apiurl=" + unknownApi, "log", "debug"));
                Assert.Contains("[DEBUG] IsOnline: IsOnline(" + unknownApi, machine.Output);
                var logs = Directory.GetFiles(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "StubLogs"));
                // Exactly one file in StubLogs holds this run's debug line, which shows that file
                // logging follows the log switch.
                Assert.Single(logs, f => File.ReadAllText(f).Contains("[DEBUG] IsOnline: IsOnline(" + unknownApi));
            }
        }

        [Fact]
        public void OverrideCodeIsCheckedAgainstTheStoredHash()
        {
            using (var machine = new Machine())
            {
                // The folder is created before the tool runs; the stored settings hold only the
                // hash of OVR-1 under ORC.
                Directory.CreateDirectory(machine.PathOf(@"\evroria"));
                machine.SetValue(@"SOFTWARE\EvroRia", "ComputerSettingsV6", "{\"ORC\":\"" + Sha256("OVR-1") + "\"}");
                machine.SetValue(@"SOFTWARE\EvroRia", "PreventStop", 0);

                // A code whose hash differs is refused with exit code 1.
                Assert.Equal(1, machine.Run("OverrideTool.exe", "OVR-2"));
                Assert.Contains("Invalid Override Code", machine.Output);

                Assert.Equal(0, machine.Run("OverrideTool.exe", "OVR-1"));
                // The accepted code is written as plain text to override.txt.
                Assert.Equal("OVR-1", File.ReadAllText(machine.PathOf(@"c:\programdata\evroria\override.txt")));
            }
        }

        internal static string Sha256(string text)
        {
            // Hashes the UTF-8 bytes and returns 64 uppercase hex digits without dashes, the form
            // stored under ORC above.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }
    }
}
