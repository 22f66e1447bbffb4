/*
 * Reads registry flags, runs shell and sc.exe commands, and calls the deployment API for the
 * installer. Registry checks open keys read-only and turn any failure into false. Command helpers
 * funnel into RunExecutable, which starts a hidden process, logs stdout lines as info and stderr
 * as one error, and returns the collected stdout. The HTTP helpers use WebClient or WebRequest, so
 * the default proxy set by SetProxySetting affects them. GetProxySetting and ValidateAPI log
 * failures and keep their fallback values instead of throwing.
 */
using Microsoft.Win32;
using StubInstaller.Constants;
using StubInstaller.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace StubInstaller
{
    public class Functions
    {
        /// <summary>
        /// True only when the key exists and its PreventStop value is the integer 1.
        /// </summary>
        public static bool TamperProtectionEnabled()
        {
            var tpEnabled = false;
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                if (regKey != null)
                {
                    // If PreventStop is missing, GetValue returns the string default and the int
                    // cast throws; the empty catch then leaves the result false.
                    tpEnabled = (int) regKey.GetValue("PreventStop", "") == 1;
                    regKey.Close();
                }
                
            }
            catch { }
            return tpEnabled;
        }
        public static bool IsNet451()
        {
            var net451 = false;
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false);
                if(regKey != null)
                {
                    // Any Release of at least 378675 counts as true; a missing or non-integer
                    // value throws on the cast and is logged, returning false.
                    net451 = (int)regKey.GetValue("Release","") >= 378675;
                    regKey.Close();
                }
                
            }
            catch (Exception e)
            {
                Log.Exception(e, nameof(IsNet451));
            }
            return net451;
        }
        public static void RunSCCommand(SCCommand scCommand, string service, string commandArgs = "", bool runDirectly = false)
        {
            // Example: Failure on service "X" with args "reset= 0" runs "<system dir>\sc.exe
            // failure "X" reset= 0" through cmd, logged under the prefix "X - SC Recovery
            // Options".
            string command = Environment.SystemDirectory + "\\sc.exe " + scCommand.ToString().ToLower() + " \"" + service + "\" " + commandArgs;
            string scCmpPrefix = (scCommand == SCCommand.Failure ? "Recovery Options" : scCommand.ToString());
            string prefix = service + " - SC " + scCmpPrefix;
            if (runDirectly)
            {
                // The direct path runs sc.exe without cmd and passes only the lowercased command
                // name and the unquoted service name.
                RunExecutable("sc.exe", scCommand.ToString().ToLower() + " " + service, "", prefix);
            }
            else
            {
                RunCommand(command, prefix);
            }
        }

        public static void RunCommand(string command, string prefix)
        {
            // Wrapping in "cmd /C" lets callers chain commands with &&, as DeleteDriver does.
            RunExecutable("cmd", "/C " + command, "RunAs", prefix);
        }

        /// <summary>
        /// Returns an empty string for a null or empty executable or when starting fails; otherwise
        /// returns the stdout lines joined with no separator.
        /// </summary>
        public static string RunExecutable(string executable, string arguments, string verb = "", string prefix = "")
        {
            var result = string.Empty;
            if (string.IsNullOrEmpty(executable)) return result;
            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        Verb = verb,
                        FileName = executable,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    }
                };

                // Stdout arrives asynchronously on the event thread, and each line is appended to
                // the result as it is read.
                process.OutputDataReceived += (s, e) => result += ProcessOutputHandler(s, e, prefix);

                process.Start();
                process.BeginOutputReadLine();

                // Stderr is read synchronously to the end before waiting for exit, and logged once
                // as a single error if it contains any non-blank text.
                var err = process.StandardError.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(err))
                {
                    prefix = string.IsNullOrWhiteSpace(prefix)
                        ? string.Empty
                        : prefix + ": ";

                    Log.Error(prefix + err, nameof(RunExecutable));
                }

                process.WaitForExit();
            }
            catch (Exception e)
            {
                Log.Exception(e, nameof(RunExecutable));
            }

            return result;
        }

        /// <summary>
        /// Returns the raw line, which is null at end of stream, so concatenation adds nothing for
        /// it; only non-blank lines are logged, as "prefix: line" when a prefix is given.
        /// </summary>
        private static string ProcessOutputHandler(object s, DataReceivedEventArgs e, string prefix = "")
        {
            var result = e.Data;
            if (!string.IsNullOrWhiteSpace(result))
            {
                prefix = string.IsNullOrWhiteSpace(prefix)
                    ? string.Empty
                    : prefix + ": ";

                Log.Info(prefix + result, nameof(ProcessOutputHandler));
            }

            return result;
        }
        /// <summary>
        /// Returns true when the driver file is already absent or was deleted; any exception,
        /// including from the delete, is logged and returns false.
        /// </summary>
        public static bool DeleteDriver(bool administrators = false)
        {
            try
            {
                var fi = new FileInfo(AppPaths.DriverSysPath);
                if (!fi.Exists)
                {
                    return true;
                }
                var user = administrators ? "administrators" : Environment.UserName;
                // With &&, icacls only runs if takeown succeeds; full control goes to the
                // Administrators group or to the current user.
                RunCommand("takeown /f \"" + AppPaths.DriverSysPath + "\" && icacls \"" + AppPaths.DriverSysPath + "\" /grant \"" + user + ":F\"", "TLDriver path takeown,iccacls,grant");
                fi.Delete();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, nameof(DeleteDriver));
            }
            return false;
        }
        public static void EnableMonitorMode()
        {
            try
            {
                // CreateSubKey opens the key or creates it if missing, so this works on a first
                // install.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia").SetValue("MonitorMode", 1, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                Log.Error("GroupNotWriteRegistry" + e.Message,nameof(EnableMonitorMode));
            }
           
        }
        /// <summary>
        /// apiURL must be non-null, since ToLower runs outside the try. On any request failure the
        /// result stays the lowercased input URL.
        /// </summary>
        public static string ValidateAPI(string apiURL, string installKey = "", string apiKey = "")
        {
            apiURL = apiURL.ToLower();
            var uri = apiURL + "/api/deployment";
            var result = apiURL;
            try
            {
                using (var wc = new WebClient())
                {
                    // An install key takes precedence; the API key header is only sent when there
                    // is no install key.
                    if (installKey.HasValue())
                    {
                        wc.Headers.Add("InstallKey", installKey);

                    }
                    else if (apiKey.HasValue())
                    {
                        wc.Headers.Add("Uniqueidentifier", apiKey);
                    }
                    result = wc.DownloadString(uri);
                }

                result = result.Replace(@"\", "").Replace("\"", "");
            }
            catch (Exception e)
            {
                Log.Exception("Failed to Validate API - " + uri, e, nameof(ValidateAPI));
            }
            // For a beta input URL, a response pointing at the production API host is discarded in
            // favour of the beta URL itself.
            if (apiURL.Contains("beta.evroria") || apiURL.Contains("betaapi.evroria"))
            {
                if (result.Contains("api.evroria"))
                {
                    result = apiURL;
                }
            }
            return result;
        }
        public static bool IsOnline(string url)
        {
            var result = false;
            try
            {
                // Probes url + "/api/echo" with a one-second timeout; only a 200 response counts
                // as online.
                WebRequest webRequest = WebRequest.Create(url + "/api/echo");
                webRequest.Timeout = 1000;
                webRequest.Method = "GET";
                // GetResponse throws a WebException for error statuses and timeouts, so those land
                // in the catch and return false.
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = true;
                    }
                    else
                    {
                        Log.Debug($"{nameof(IsOnline)}({url}) = false. Status code: {response.StatusCode}", nameof(IsOnline));
                    }
                }
            }
            catch
            {
                Log.Debug($"{nameof(IsOnline)}({url}) = false", nameof(IsOnline));
                result = false;
            }
            return result;
        }
        public static void SetProxySetting(string proxySetting)
        {
            try
            {
                // An empty setting clears the default proxy; otherwise every later WebRequest and
                // WebClient uses this proxy without bypassing local addresses. An invalid URI
                // throws, is logged, and leaves the previous default in place.
                WebRequest.DefaultWebProxy = proxySetting.HasValue() ? new WebProxy(new Uri(proxySetting), false) : null;
                Log.Info("Proxy set: " + proxySetting, nameof(SetProxySetting));
            }
            catch (Exception e)
            {
                Log.Exception("Failed to set Proxy Setting: " + proxySetting, e, nameof(SetProxySetting));
            }
        }
        public static void GetProxySetting()
        {
            // Needs Config.APIUrl and Config.InstallKey set beforehand.
            var url = Config.APIUrl + "/api/Deployment/GetProxySetting";
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("InstallKey", Config.InstallKey);
                    var proxySetting = wc.DownloadString(url);
                    // An empty response or the literal text "null" leaves Config.ProxySetting
                    // unchanged; this method only stores the value and does not apply it.
                    if (proxySetting.HasValue() && proxySetting != "null")
                    {
                        Config.ProxySetting = proxySetting;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception("Failed to get Proxy Settings from: " + url, e, nameof(GetProxySetting));
            }
        }
    }
}
