using Microsoft.Win32;
using StubInstaller;
using StubInstaller.MSIUninstaller.Services;
using StubInstaller.Utilities;
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace EvroRia.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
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
                File.Delete(repo.PathOf("10.99.0/evroria_X64_10.99.0.zip"));

                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));

                Assert.Contains("Failed to install EvroRia from ZIP file.", machine.Output);
                Assert.Equal(File.ReadAllText(repo.PathOf("10.99.0/X64/EvroRiaService_exe.bin")), File.ReadAllText(machine.PathOf("EvroRia/EvroRiaService.exe")));
                Assert.True(File.Exists(machine.PathOf("EvroRia/Newtonsoft.Json.dll")));
                Assert.Contains("EvroRiaService:RUNNING", machine.Services);
            }
        }

        [Fact]
        public void FileWhoseShaDiffersIsDeletedAndFetchedAgain()
        {
            using (var repo = new Repository())
            using (var machine = new Machine())
            {
                using (var zip = ZipFile.Open(repo.PathOf("DotNetRuntimes/8.0.8/x64.zip"), ZipArchiveMode.Update))
                {
                    zip.GetEntry("x64/Microsoft.Netcore.App/System_Runtime_dll.bin").Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry("x64/Microsoft.Netcore.App/System_Runtime_dll.bin").Open()))
                    {
                        writer.Write("corrupted");
                    }
                }

                Assert.Equal(0, machine.Run("StubInstaller.exe", JobTests.InstallArgs(repo, "10.99.0")));

                Assert.Contains("does not match source file SHA", machine.Output);
                Assert.Equal(File.ReadAllText(repo.PathOf("DotNetRuntimes/8.0.8/X64/Microsoft.NETCore.App/System_Runtime_dll.bin")),
                             File.ReadAllText(machine.PathOf(@"EvroRia\shared\microsoft.netcore.app\8.0.8/System.Runtime.dll")));
            }
        }

        [Fact]
        public void TamperProtectionKeepsOverrideModeOffAndRemovesTheCode()
        {
            using (var machine = new Machine())
            {
                Directory.CreateDirectory(machine.PathOf(@"\evroria"));
                machine.SetValue(@"SOFTWARE\EvroRia", "ComputerSettingsV6", "{\"SORC\":\"" + JobTests.Sha256("OVR-1") + "\"}");
                machine.SetValue(@"SOFTWARE\EvroRia", "PreventStop", 1);

                Assert.Equal(1, machine.Run("OverrideTool.exe", "OVR-1"));

                Assert.Contains("could not been placed in Override Mode", machine.Output);
                Assert.False(File.Exists(machine.PathOf(@"c:\programdata\evroria\override.txt")));
            }
        }

        [Fact]
        public void VersionIsComparedByMajorMinorPatch()
        {
            foreach (var (version, expected) in new[] { ("2.1", true), ("2.1.3", true), ("3.0", true), ("2.0.9", false), ("", false), ("x.y", false) })
            {
                Config.Version = version;
                Assert.True(expected == Config.IsVersionAtLeast(2, 1), version);
            }
        }

        [Fact]
        public void ApiServersFallBackToTheDefaultAndTheCheapestIsTaken()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
            {
                foreach (var stored in new[] { "", "null", "[]", "{broken" })
                {
                    key.SetValue("APIServers", stored);
                    var servers = Config.APIServers;
                    Assert.Single(servers);
                    Assert.Equal(10, servers[0].cost);
                }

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

            Assert.Equal("file://" + root + "/beta.evroria", Functions.ValidateAPI("file://" + root + "/Beta.EvroRia", "KEY"));
            Assert.Equal("https://api.evroria.example/", Functions.ValidateAPI("file://" + root + "/other"));
            Directory.Delete(root, true);
        }

        [Fact]
        public void ProductCodeIsCompressedIntoThePackedForm()
        {
            Assert.Equal("87654321DCBA10FE32547698BADCFE10", GUIDUtilities.CompressGUID("{12345678-ABCD-EF01-2345-6789ABCDEF01}"));
        }

        [Fact]
        public void TextAndFileHashesHaveTheirOwnForms()
        {
            const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.Equal(abc, OverrideTool.Crypto.GenerateSHA256("abc"));

            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            Assert.Equal(abc.ToUpper(), OverrideTool.Crypto.GetFileSha256Checksum(file));
            File.Delete(file);
            Assert.Equal("", OverrideTool.Crypto.GetFileSha256Checksum(file));
        }
    }
}
