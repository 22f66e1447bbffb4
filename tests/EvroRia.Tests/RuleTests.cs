/*
 * Rule tests for the installer, the override tool and their helpers. Most tests start a Repository
 * and a Machine, alter a file in one of them, run StubInstaller.exe or OverrideTool.exe once or
 * twice, and then check the exit code, the combined output, the sc table, and the files and
 * registry values left in the machine folder. The rest call library code directly in the test
 * process: version and API-server rules in Config and ApiHelper, ValidateAPI, runtime file naming,
 * GUID packing and the SHA-256 helpers. Tests that touch Config or Registry.LocalMachine work on
 * process-wide state instead of a Machine.
 */
using Microsoft.Win32;
using StubInstaller;
using StubInstaller.MSIUninstaller.Services;
using StubInstaller.Utilities;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace EvroRia.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Both the runtime zip and the loose copy of coreclr are deleted, so the required runtime
        /// cannot be fetched by either route; the run must exit 1 and leave no service, no EvroRia
        /// folder and no driver file behind.
        /// </summary>
        [Fact]
        public void FailedRequiredDownloadRollsTheInstallBack()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                File.Delete(repo.PathOf("DotNetRuntimes/8.0.8/x64.zip"));
                File.Delete(repo.PathOf("DotNetRuntimes/8.0.8/X64/Microsoft.NETCore.App/coreclr_dll.bin"));

                Assert.Equal(1, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));

                Assert.Contains("Rolling back installation.", machine.Output);
                Assert.Empty(machine.Services);
                Assert.False(Directory.Exists(machine.PathOf("EvroRia")));
                Assert.False(File.Exists(machine.PathOf("drivers/EvroRiaDriver.sys")));
            }
        }

        [Fact]
        public void MissingPackageFallsBackToFileByFileDownload()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // Only the version package zip is removed and the loose files stay, so the install
                // can still succeed by fetching each file on its own.
                File.Delete(repo.PathOf("10.99.0/evroria_X64_10.99.0.zip"));

                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0", "debug")));

                Assert.Contains("Failed to install EvroRia from ZIP file.", machine.Output);
                // The expected URL keeps a double slash between the server URL and /repository,
                // and the line is expected with the debug argument passed.
                Assert.Contains("Downloading: " + repo.Url + "//repository/DotNetRuntimes/ucrt/X64/ucrtbase_dll.bin", machine.Output);
                // Server files end in _dll.bin or _exe.bin while the installed file takes the
                // plain name, so ucrtbase_dll.bin becomes EvroRia/ucrtbase.dll, and the contents
                // must match.
                Assert.Equal(File.ReadAllText(repo.PathOf("DotNetRuntimes/ucrt/X64/ucrtbase_dll.bin")), File.ReadAllText(machine.PathOf("EvroRia/ucrtbase.dll")));
                Assert.Equal(File.ReadAllText(repo.PathOf("10.99.0/X64/EvroRiaService_exe.bin")), File.ReadAllText(machine.PathOf("EvroRia/EvroRiaService.exe")));
                // Newtonsoft.Json.dll is only checked for presence, not for content.
                Assert.True(File.Exists(machine.PathOf("EvroRia/Newtonsoft.Json.dll")));
                Assert.Contains("EvroRiaService:RUNNING", machine.Services);
            }
        }

        [Fact]
        public void PackageThatFailsToDecompressOverAnExistingServiceFallsBackToFileByFileDownload()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));
                // After a clean first install the package is overwritten with plain text that is
                // not a readable zip, so the second install meets a running service and a package
                // that fails to decompress.
                File.WriteAllText(repo.PathOf("10.99.0/evroria_X64_10.99.0.zip"), "corrupted");

                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));

                Assert.Contains("Unable to decompress", machine.Output);
                Assert.Equal(File.ReadAllText(repo.PathOf("10.99.0/X64/EvroRiaService_exe.bin")), File.ReadAllText(machine.PathOf("EvroRia/EvroRiaService.exe")));
                // The service must be running again once the fallback has finished.
                Assert.Contains("EvroRiaService:RUNNING", machine.Services);
            }
        }

        [Fact]
        public void RuntimeFilesInMixedCaseFoldersKeepTheirServerNames()
        {
            // A runtime file inside a Microsoft.NETCore.App version folder gets the netcore-
            // prefix, its dot turned into an underscore and .bin appended, so coreclr.dll becomes
            // netcore-coreclr_dll.bin.
            var file = StubInstaller.Models.EvroRiaFile.CreateRuntimeFile(@"C:\Program Files\EvroRia\shared\Microsoft.NETCore.App\8.0.8", "coreclr.dll");
            Assert.Equal("netcore-coreclr_dll.bin", file.UpdateFileName);
        }

        [Fact]
        public void FileWhoseShaDiffersIsDeletedAndFetchedAgain()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                using (var zip = ZipFile.Open(repo.PathOf("DotNetRuntimes/8.0.8/x64.zip"), ZipArchiveMode.Update))
                {
                    // Entry names use the casing found inside the zip, x64/Microsoft.Netcore.App,
                    // which differs from the loose-file folders X64/Microsoft.NETCore.App.
                    zip.GetEntry("x64/Microsoft.Netcore.App/System_Runtime_dll.bin").Delete();
                    // The replacement entry holds the text corrupted, so the file unpacked from
                    // the zip fails its SHA check against the source.
                    using (var writer = new StreamWriter(zip.CreateEntry("x64/Microsoft.Netcore.App/System_Runtime_dll.bin").Open()))
                    {
                        writer.Write("corrupted");
                    }
                }

                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));

                Assert.Contains("does not match source file SHA", machine.Output);
                // After the mismatch the file is fetched again from the loose copy, so the
                // installed System.Runtime.dll must equal it.
                Assert.Equal(File.ReadAllText(repo.PathOf("DotNetRuntimes/8.0.8/X64/Microsoft.NETCore.App/System_Runtime_dll.bin")),
                             File.ReadAllText(machine.PathOf(@"EvroRia\shared\microsoft.netcore.app\8.0.8/System.Runtime.dll")));
            }
        }

        [Fact]
        public void CorruptedRuntimeFileIsReinstalledByTheNextInstall()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // The path is computed before any install runs; the file only exists after the
                // first run.
                var coreclr = machine.PathOf(@"EvroRia\shared\microsoft.netcore.app\8.0.8/coreclr.dll");
                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));
                // Only the installed copy is damaged and the repository is untouched, so the
                // second install has a correct source to restore from.
                File.WriteAllText(coreclr, "corrupted");

                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));

                Assert.Contains("Installing .Net runtimes.", machine.Output);
                Assert.Equal(File.ReadAllText(repo.PathOf("DotNetRuntimes/8.0.8/X64/Microsoft.NETCore.App/coreclr_dll.bin")), File.ReadAllText(coreclr));
            }
        }

        [Fact]
        public void TamperProtectionKeepsOverrideModeOffAndRemovesTheCode()
        {
            using (var machine = new Machine())
            {
                Directory.CreateDirectory(machine.PathOf(@"\evroria"));
                // SORC stores the SHA-256 of the same code the tool is given, so the code itself
                // matches; PreventStop set to 1 is what must keep override mode off.
                machine.SetValue(@"SOFTWARE\EvroRia", "ComputerSettingsV6", "{\"SORC\":\"" + JobTests.Sha256("OVR-1") + "\"}");
                machine.SetValue(@"SOFTWARE\EvroRia", "PreventStop", 1);

                Assert.Equal(1, machine.Run("OverrideTool.exe", "OVR-1"));

                Assert.Contains("could not been placed in Override Mode", machine.Output);
                // No override.txt may appear at the path the tool writes to.
                Assert.False(File.Exists(machine.PathOf(@"c:\programdata\evroria\override.txt")));
            }
        }

        [Fact]
        public void VersionIsComparedByMajorMinorPatch()
        {
            // The cases surround 2.1: equal and higher versions pass, 2.0.9 falls below, and an
            // empty or non-numeric version counts as not at least 2.1.
            foreach (var (version, expected) in new[] { ("2.1", true), ("2.1.3", true), ("3.0", true), ("2.0.9", false), ("", false), ("x.y", false) })
            {
                // Config.Version is static, so each case sets it just before the check; the
                // version doubles as the assertion message so a failing case names itself.
                Config.Version = version;
                Assert.True(expected == Config.IsVersionAtLeast(2, 1), version);
            }
        }

        [Fact]
        public void ApiServersFallBackToTheDefaultAndTheCheapestIsTaken()
        {
            // Writes to the test process's own LocalMachine registry, not to a Machine folder.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
            {
                // Empty text, null, an empty array and broken JSON all fall back to a single
                // default server with cost 10.
                foreach (var stored in new[] { "", "null", "[]", "{broken" })
                {
                    key.SetValue("APIServers", stored);
                    var servers = Config.APIServers;
                    Assert.Single(servers);
                    Assert.Equal(10, servers[0].cost);
                }

                // With costs 5, 1 and 3, the server with the lowest cost, b, is chosen.
                key.SetValue("APIServers", "[{\"name\":\"https://a.example/\",\"cost\":5},{\"name\":\"https://b.example/\",\"cost\":1},{\"name\":\"https://c.example/\",\"cost\":3}]");
                Assert.Equal("https://b.example/", ApiHelper.GetAPIServer());
            }
        }

        [Fact]
        public void BetaApiKeepsItsOwnUrlWhenTheServerNamesProduction()
        {
            // WebClient reads file URLs too: each folder answers /api/deployment from a file.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (var api in new[] { "beta.evroria", "other" })
            {
                Directory.CreateDirectory(Path.Combine(root, api, "api"));
                File.WriteAllText(Path.Combine(root, api, "api", "deployment"), "\"https:\\/\\/api.evroria.example\\/\"");
            }

            // A beta URL is kept but lowercased: …/Beta.EvroRia comes back as …/beta.evroria, not
            // as the production URL that the file names.
            Assert.Equal("file://" + root + "/beta.evroria", Functions.ValidateAPI("file://" + root + "/Beta.EvroRia", "KEY"));
            // Any other URL is replaced by the URL named in the deployment answer.
            Assert.Equal("https://api.evroria.example/", Functions.ValidateAPI("file://" + root + "/other"));
            Directory.Delete(root, true);
        }

        [Fact]
        public void UninstallRemovesOlderMsiInstallsOfEvroRiaAndTheirLeftovers()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                // Three product codes: the agent, the remediator, and another product that shares
                // a component with the remediator.
                const string agent = "{A1B2C3D4-1111-4A4A-8B8B-0123456789AB}", remediator = "{B2C3D4E5-2222-4B4B-9C9C-123456789ABC}",
                             other = "{C3D4E5F6-3333-4C4C-8D8D-23456789ABCD}";
                var products = Directory.CreateDirectory(machine.PathOf("msi-products")).FullName;
                File.WriteAllText(machine.PathOf("remediator.exe"), "remediator");
                File.WriteAllText(machine.PathOf("tool.exe"), "tool");
                // Each file in msi-products is one installed product; the agent's file sets no
                // UninstallResult, while the remediator's sets 1603, so its uninstall fails and
                // its components are left for the cleanup.
                File.WriteAllText(Path.Combine(products, agent), "ProductName=EvroRia Agent\n");
                File.WriteAllText(Path.Combine(products, remediator), "ProductName=EvroRia Remediator\nUninstallResult=1603\n" +
                                  "Component={C1000000-0000-4000-8000-000000000001} " + machine.PathOf("remediator.exe") + "\n" +
                                  @"Component={C1000000-0000-4000-8000-000000000002} 02:\SOFTWARE\EvroRiaRemediator\InstallPath" + "\n" +
                                  @"Component={C1000000-0000-4000-8000-000000000004} 02:\SOFTWARE\EvroRiaRemediator\Blob" + "\n" +
                                  @"Component={C1000000-0000-4000-8000-000000000006} -1:\SOFTWARE\EvroRiaRemediator\Machine" + "\n" +
                                  // Shared with Contoso Tools, then one that is absent: neither is removed.
                                  "Component={C1000000-0000-4000-8000-000000000003} " + machine.PathOf("tool.exe") + "\n" +
                                  "Component={C1000000-0000-4000-8000-000000000005}");
                // The other product lists the same tool.exe component, which keeps that file in
                // place.
                File.WriteAllText(Path.Combine(products, other), "ProductName=Contoso Tools\nComponent={C1000000-0000-4000-8000-000000000003} " + machine.PathOf("tool.exe"));
                // The agent's Add/Remove Programs entry; both of its values must be gone
                // afterwards.
                var arp = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + agent;
                machine.SetValue(arp, "DisplayName", "EvroRia Agent");
                machine.SetValue(arp, "EstimatedSize", 1024);
                machine.SetValue(@"SOFTWARE\EvroRiaRemediator", "InstallPath", @"C:\Program Files\EvroRia Remediator");
                machine.SetValue(@"SOFTWARE\EvroRiaRemediator", "Blob", new byte[] { 1, 2, 0xFA });
                machine.SetValue(@"SOFTWARE\EvroRiaRemediator", "Machine", "per-machine");
                // The key name is the packed remediator code: the first three groups are reversed
                // (B2C3D4E5 → 5E4D3C2B, 4B4B → B4B4) and the last sixteen digits swap within each
                // pair (9C9C… → C9C9…).
                const string registration = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\5E4D3C2B2222B4B4C9C921436587A9CB";
                machine.SetValue(registration + @"\InstallProperties", "DisplayName", "EvroRia Remediator");

                Assert.Equal(0, machine.Run("StubInstaller.exe", "uninstall", "apiurl=" + repo.Url));

                // Only the agent's product file is gone; the remediator's stays after its failed
                // uninstall and the other product is untouched, listed here in sorted order.
                Assert.Equal(new[] { remediator, other }, Directory.GetFiles(products).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Null(machine.GetValue(arp, "DisplayName"));
                Assert.Null(machine.GetValue(arp, "EstimatedSize"));
                Assert.False(File.Exists(machine.PathOf("remediator.exe")));
                // The removed component file must first be copied to a backup path made of
                // $DirectoryPath\FileBackup\ and its full original path.
                Assert.Equal("remediator", File.ReadAllText(machine.PathOf(@"$DirectoryPath\FileBackup\" + machine.PathOf("remediator.exe"))));
                Assert.Null(machine.GetValue(@"SOFTWARE\EvroRiaRemediator", "InstallPath"));
                Assert.Null(machine.GetValue(@"SOFTWARE\EvroRiaRemediator", "Blob"));
                Assert.Null(machine.GetValue(@"SOFTWARE\EvroRiaRemediator", "Machine"));
                // The whole registration key folder, including InstallProperties, must be removed.
                Assert.False(Directory.Exists(machine.PathOf("registry/LocalMachine/" + registration.ToLower().Replace('\\', '/'))));
                // The shared tool.exe must survive.
                Assert.True(File.Exists(machine.PathOf("tool.exe")));
                // The failed remediator uninstall must be reported, and no exception text may
                // reach the output.
                Assert.Contains("Uninstall using Windows Installer Failed 1603", machine.Output);
                Assert.DoesNotContain("Exception", machine.Output);
            }
        }

        [Fact]
        public void ProductCodeIsCompressedIntoThePackedForm()
        {
            // Packing reverses the first three groups (12345678 → 87654321, ABCD → DCBA, EF01 →
            // 10FE), swaps each pair in the rest (2345 → 3254, 6789ABCDEF01 → 7698BADCFE10), and
            // drops the braces and dashes.
            Assert.Equal("87654321DCBA10FE32547698BADCFE10", GUIDUtilities.CompressGUID("{12345678-ABCD-EF01-2345-6789ABCDEF01}"));
        }

        [Fact]
        public void TextAndFileHashesHaveTheirOwnForms()
        {
            // The standard SHA-256 digest of abc.
            const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            // Text hashes come back as lowercase hex.
            Assert.Equal(abc, OverrideTool.Crypto.GenerateSHA256("abc"));

            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            // File checksums of the same bytes come back as uppercase hex.
            Assert.Equal(abc.ToUpper(), OverrideTool.Crypto.GetFileSha256Checksum(file));
            File.Delete(file);
            // A missing file yields an empty string instead of an exception.
            Assert.Equal("", OverrideTool.Crypto.GetFileSha256Checksum(file));
        }
    }
}
