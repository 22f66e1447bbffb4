// Stand-in for the vendor's API and update servers (not the real service): serves a folder on
// 127.0.0.1 with HttpListener, answering what the installer asks, computed from the folder.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace UpdateServer
{
    public static class UpdateServer
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <folder> <port>");
                return 2;
            }
            var folder = Path.GetFullPath(args[0]);
            var baseUrl = $"http://127.0.0.1:{args[1]}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine($"Serving {folder} on {baseUrl}");
            while (true)
            {
                try
                {
                    Answer(listener.GetContext(), folder, baseUrl);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void Answer(HttpListenerContext context, string folder, string baseUrl)
        {
            // The callers join URLs that end with "/" to paths that start with one.
            var path = Regex.Replace(context.Request.Url.AbsolutePath, "/+", "/").TrimEnd('/').ToLowerInvariant();
            string text = null;
            string file = null;
            if (path == "/api/echo")
            {
                text = "true";
            }
            else if (path == "/api/deployment")
            {
                text = JsonConvert.SerializeObject(baseUrl);
            }
            else if (path == "/api/deployment/getproxysetting")
            {
                var setting = Find(folder, "proxysetting.txt");
                text = setting == null ? "null" : File.ReadAllText(setting).Trim();
            }
            else if (path == "/api/getfilelistsha256")
            {
                text = FileListSha256(folder, context.Request.Headers);
            }
            else if (path.StartsWith("/repository/"))
            {
                file = Find(folder, Uri.UnescapeDataString(path.Substring(1)));
            }

            var response = context.Response;
            response.StatusCode = text != null || file != null ? 200 : 404;
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {response.StatusCode}");
            var body = file != null ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes(text ?? "Not found");
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// The SHA-256 of each file named in the Filenames header, looked up the way the installer
        /// downloads it: "r8.0.8" names the .NET runtime files, any other UpdatePath a version.
        /// </summary>
        private static string FileListSha256(string folder, System.Collections.Specialized.NameValueCollection headers)
        {
            var names = JsonConvert.DeserializeObject<List<string>>(headers["Filenames"] ?? "[]");
            var updatePath = headers["UpdatePath"] ?? "";
            var cpu = headers["CPU"] ?? "";
            var result = new Dictionary<string, string>();
            foreach (var name in names)
            {
                var relative = $"repository/{updatePath}/{cpu}/{name}";
                if (updatePath.StartsWith("r"))
                {
                    var runtime = $"repository/DotNetRuntimes/{updatePath.Substring(1)}/{cpu}/";
                    relative = name.StartsWith("netcore-") ? runtime + "Microsoft.NETCore.App/" + name.Substring("netcore-".Length)
                             : name.StartsWith("windowsdesktop-") ? runtime + "Microsoft.WindowsDesktop.App/" + name.Substring("windowsdesktop-".Length)
                             : null;
                }
                var file = relative == null ? null : Find(folder, relative);
                if (file != null)
                {
                    using (var sha = SHA256.Create())
                    using (var stream = File.OpenRead(file))
                    {
                        result[name] = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    }
                }
            }
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Resolves a relative path under the folder case-insensitively, as a Windows server does;
        /// null when no such file exists.
        /// </summary>
        private static string Find(string folder, string relative)
        {
            var current = folder;
            foreach (var part in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "..")
                {
                    return null;
                }
                current = Directory.EnumerateFileSystemEntries(current)
                    .FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                if (current == null)
                {
                    return null;
                }
            }
            return File.Exists(current) ? current : null;
        }
    }
}
