/*
 * Runs single PowerShell commands for path and registry work through Functions.RunExecutable. Each
 * method builds a script, wraps its arguments as single-quoted literals, encodes the script and
 * passes a readable label as the last argument. Results are the string RunExecutable returns, with
 * null turned into an empty string except in DirRecurse.
 */
using System;
using System.Text;

namespace StubInstaller.MSIUninstaller.Services
{
    public static class PowerShell
    {
        /// <summary>
        /// Doubling each single quote keeps a value such as a'b inside one literal ('a''b'), so it
        /// cannot close the string early; null becomes ''.
        /// </summary>
        private static string Quote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used; it
        /// also keeps the script clear of command-line quoting.
        /// </summary>
        private static string Encode(string script)
        {
            return "-EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        }

        public static bool TestPath(string path)
        {
            string s = Functions.RunExecutable("powershell.exe", Encode("Test-Path -path " + Quote(path)), "", "Test-Path (" + path + ")")?.ToLower() ?? "";
            // True when the output contains true or lacks false, so empty or null output also
            // counts as true.
            return (s.IndexOf("true") >= 0 || s.IndexOf("false") < 0);
        }

        public static string DelKey(string key)
        {
            return Functions.RunExecutable("powershell.exe", Encode("del " + Quote(key) + " -recurse -ErrorAction SilentlyContinue"), "", "del key (" + key + ")") ?? "";
        }

        public static string RemItemProp(string key, string name)
        {
            return Functions.RunExecutable("powershell.exe", Encode(" remove-itemproperty -path " + Quote(key) + " -name " + Quote(name) + " -ErrorAction SilentlyContinue"), "", "remove-itemproperty key (" + key + ") name (" + name + ")") ?? "";
        }

        public static string DirRecurse(string RegistryRoot)
        {
            // Only the Replace is null-guarded, so this can return null; line breaks are removed
            // so the listing comes back as one string.
            return Functions.RunExecutable("powershell.exe", Encode("dir " + Quote(RegistryRoot) + " -recurse"), "", "dir " + RegistryRoot + " -recurse")?.Replace(Environment.NewLine, "").Trim();
        }
    }
}
