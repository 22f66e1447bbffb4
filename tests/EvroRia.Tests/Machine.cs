/*
 * Test fixtures that give each run its own throwaway world. Machine creates a temp folder with a
 * drivers subfolder and starts the programs under Mono, with environment variables that point
 * their registry, sc table, product list and HOME into that folder. Afterwards it reads back
 * services and registry values from the same folder. Repository builds the sample repository with
 * a shell script and serves it over HTTP from UpdateServer.exe on a free loopback port. Both
 * locate scripts through RepoRoot and delete their folder on Dispose, so tests wrap them in using
 * blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace EvroRia.Tests
{
    /// <summary>
    /// A scratch machine for runs of the programs: its own working folder (with the drivers folder
    /// that stands for System32\drivers), Mono registry, sc.exe stand-in table, Windows Installer
    /// stand-in products, HOME and PATH.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        /// <summary>
        /// Resolved once per test process; Run and Repository both build paths to the stubs folder
        /// from it.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// A fresh GUID in the name keeps concurrent machines apart, and Dispose removes the whole
        /// tree.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "evroria-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the output of the most recent Run only, because each call replaces it.
        /// </summary>
        public string Output { get; private set; } = "";

        public Machine()
        {
            // Created up front so that programs writing driver files find the folder already
            // present.
            Directory.CreateDirectory(Path.Combine(Folder, "drivers"));
        }

        /// <summary>
        /// Runs StubInstaller.exe or OverrideTool.exe under Mono in the folder; returns the exit code.
        /// </summary>
        public int Run(string program, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
            // Every argument, including the exe path, is wrapped in double quotes so an argument
            // with spaces reaches the program as one value; Run("StubInstaller.exe", "uninstall",
            // "apiurl=x") gives mono "…/StubInstaller.exe" "uninstall" "apiurl=x".
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // These four variables tie all program state to Folder (Mono registry, sc table,
            // installer product list and HOME), so one Machine never sees another's state.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            info.EnvironmentVariables["SC_TABLE"] = Path.Combine(Folder, "sc-table");
            info.EnvironmentVariables["MSI_PRODUCTS"] = Path.Combine(Folder, "msi-products");
            info.EnvironmentVariables["HOME"] = Folder;
            // The stub commands folder goes first, so its commands are found before any host
            // command of the same name.
            info.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs", "commands") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read to its
                // end; reading the two pipes one after the other could block if the child fills
                // the error pipe.
                var error = process.StandardError.ReadToEndAsync();
                // Output is all of stdout followed by all of stderr, not interleaved in time
                // order.
                Output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Relative paths resolve under Folder, as in PathOf("drivers/EvroRiaDriver.sys").
        /// </summary>
        public string PathOf(string relative) => Path.Combine(Folder, relative);

        /// <summary>
        /// The services in the sc.exe stand-in's table, with their state.
        /// </summary>
        public string[] Services => Directory.Exists(PathOf("sc-table"))
            ? Directory.GetFiles(PathOf("sc-table")).Select(f => Path.GetFileName(f) + ":" + File.ReadLines(f).First(l => l.StartsWith("state=")).Substring(6)).OrderBy(s => s).ToArray()
            : new string[0];

        /// <summary>
        /// Writes an HKLM value into the Mono registry files of this machine.
        /// </summary>
        public void SetValue(string key, string name, object value)
        {
            // Each key has its own values.xml, created together with its folders on the first
            // write.
            var file = ValuesFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Any existing value of the same name is dropped first, so a second SetValue replaces
            // the value instead of duplicating it.
            values.Elements().Where(e => (string)e.Attribute("name") == name).Remove();
            // The type attribute follows the CLR type: int gives "int", byte[] gives "bytearray"
            // stored as Base64 (new byte[] {1, 2, 0xFA} becomes AQL6), and anything else gives
            // "string" with its text.
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : value is byte[] ? "bytearray" : "string"),
                                      value is byte[] bytes ? Convert.ToBase64String(bytes) : value));
            File.WriteAllText(file, values.ToString());
        }

        public string GetValue(string key, string name)
        {
            var file = ValuesFile(key);
            // Returns null when the key's file or the named value is absent, which the tests rely
            // on to prove a value was removed; otherwise returns the element text, so a byte array
            // comes back as Base64.
            return File.Exists(file) ? XElement.Load(file).Elements().FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value : null;
        }

        /// <summary>
        /// Keys are lowercased and backslashes become folder separators: SOFTWARE\EvroRia maps to
        /// registry/LocalMachine/software/evroria/values.xml, so keys that differ only in case
        /// share one file.
        /// </summary>
        private string ValuesFile(string key) => Path.Combine(Folder, "registry", "LocalMachine", key.ToLower().Replace('\\', '/'), "values.xml");

        public void Dispose()
        {
            // Deletion errors are swallowed so that Dispose never fails a test.
            try { Directory.Delete(Folder, true); } catch { }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port; the listener is stopped at
            // once and only the number is returned for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent folders from the test binaries until one contains stubs/commands, and
            // takes that folder as the repository root.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "commands")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// The sample repository of stubs/make-repository.sh, served by the update server stand-in on a
    /// free 127.0.0.1 port. The server reads the files on each request, so a test may change them.
    /// </summary>
    public sealed class Repository : IDisposable
    {
        /// <summary>
        /// The server process keeps running until Dispose kills it.
        /// </summary>
        private readonly Process _server;
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "evroria-repo-" + Guid.NewGuid().ToString("N"));
        public string Url { get; }

        public Repository()
        {
            // The script fills Folder with the sample repository and must finish before the server
            // starts reading from it.
            Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(Machine.RepoRoot, "stubs", "make-repository.sh")}\" \"{Folder}\"") { UseShellExecute = false }).WaitForExit();
            var port = Machine.FreePort();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe");
            // The server receives the folder and the port as its arguments.
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Folder}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading asynchronously keeps the server's standard output drained, so the server
            // cannot block on a full pipe.
            _server.BeginOutputReadLine();
            Url = $"http://127.0.0.1:{port}";
            // Polls up to 100 times at 100 ms intervals, about ten seconds in all; the constructor
            // returns after that even if the server never answered.
            for (var i = 0; i < 100 && !StubInstaller.Functions.IsOnline(Url); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Repository files sit under the repository subfolder, which also appears as /repository/
        /// in download URLs, as in PathOf("10.99.0/evroria_X64_10.99.0.zip").
        /// </summary>
        public string PathOf(string relative) => Path.Combine(Folder, "repository", relative);

        public void Dispose()
        {
            // The server is killed and awaited before the folder it serves from is removed.
            _server.Kill();
            _server.WaitForExit();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
