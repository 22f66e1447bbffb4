/*
 * Reads registry value types through advapi32 and converts hive names between long, abbreviated
 * and numbered prefixes. GetType opens a key by hive abbreviation and path, queries one value and
 * names its type. RegistryHiveReplace produces the HKLM:-style prefixes that OpenKey accepts, and
 * OpenKey turns such a path into a Microsoft.Win32 RegistryKey, read-only or writable.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Runtime.InteropServices;

namespace StubInstaller.MSIUninstaller.System
{
    public class RegistryService
    {
        #region RegistryRights Definition

        /// <summary>
        /// Access masks passed as ints to RegOpenKeyEx; GetType ORs ReadKey with the caller's iWow
        /// bits.
        /// </summary>
        private enum RegistryRights : int
        {
            ReadKey = 131097,
            WriteKey = 131078
        }
        #endregion

        #region DLLImports

        /// <summary>
        /// Bound to the ANSI entry point, so the value name is marshalled as ANSI text.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExA")]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out int lpType, StringBuilder lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(RegistryHive hKey, string subKey, int ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr hKey);

        #endregion


        /// <summary>
        /// Matches the short names case-sensitively; any other text, including null, falls back to
        /// LocalMachine.
        /// </summary>
        private static RegistryHive RegHive(string szRegHive)
        {
            RegistryHive rhResult;

            switch (szRegHive)
            {
                case "HKLM":
                    rhResult = RegistryHive.LocalMachine;
                    break;
                case "HKCR":
                    rhResult = RegistryHive.ClassesRoot;
                    break;
                case "HKCU":
                    rhResult = RegistryHive.CurrentUser;
                    break;
                case "HKU":
                    rhResult = RegistryHive.Users;
                    break;
                default:
                    rhResult = RegistryHive.LocalMachine;
                    break;
            }
            return rhResult;

        }

        /// <summary>
        /// Type codes 4 and 5 both give DWord, and any code outside 0 to 7 keeps REG_NONE.
        /// </summary>
        private static string RegValueType(int iRegType)
        {
            string sRegValueType = "REG_NONE";


            switch (iRegType)
            {
                case 0:
                    sRegValueType = "REG_NONE";
                    break;
                case 1:
                    sRegValueType = "String";
                    break;
                case 2:
                    sRegValueType = "ExpandString";
                    break;
                case 3:
                    sRegValueType = "Binary";
                    break;
                case 4:
                    sRegValueType = "DWord";
                    break;
                case 5:
                    sRegValueType = "DWord";
                    break;
                case 6:
                    sRegValueType = "REG_LINK";
                    break;
                case 7:
                    sRegValueType = "MultiString";
                    break;
            }

            return sRegValueType;


        }

        /// <summary>
        /// Returns the type name of szRegValue under szRegRoot, or NA when the key cannot be opened
        /// or the query fails with anything other than 234. The data buffer starts at 10 and grows
        /// by one after each 234 return, so a value needing 14 bytes takes five calls (10 to 14).
        /// Only the type from the successful call is used.
        /// </summary>
        public static string GetType(string szHive, string szRegRoot, string szRegValue, int iWow)
        {
            IntPtr hKey = IntPtr.Zero;
            int iRegType = 0;
            int iLen = 0;
            string valueType = "NA";

            if (RegOpenKeyEx(RegHive(szHive), szRegRoot, 0, (int)RegistryRights.ReadKey | iWow, out hKey) == 0)
            {
                int size = 10;
                int result = 0;
                bool done = false;

                while (!done)
                {
                    StringBuilder pkeyName = new StringBuilder(size);
                    iLen = size;
                    try
                    {
                        result = RegQueryValueEx(hKey, szRegValue, 0, out iRegType, pkeyName, ref iLen);
                    }
                    catch
                    {
                    }

                    if (result == 234)
                    {
                        size++;
                    }
                    else if (result == 0)
                    {
                        done = true;

                        valueType = RegValueType(iRegType);
                    }
                    else
                    {
                        done = true;
                    }

                    pkeyName.Remove(0, pkeyName.Length);
                }

                // Reached only when RegOpenKeyEx succeeded, so the handle is closed exactly once
                // after the loop.
                RegCloseKey(hKey);
            }
            return valueType;
        }

        /// <summary>
        /// Uppercases the whole path before replacing, so subkey names come back uppercase too;
        /// HKEY_LOCAL_MACHINE\Software\Foo becomes HKLM:\SOFTWARE\FOO, the form OpenKey expects.
        /// Registry key names are case-insensitive, so the uppercased path still names the same
        /// key.
        /// </summary>
        public static string RegistryHiveReplace(string RegistryKey)
        {
            RegistryKey = RegistryKey.ToUpper();
            RegistryKey = RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKLM:");
            RegistryKey = RegistryKey.Replace("HKEY_CLASSES_ROOT", "HKCR:");
            RegistryKey = RegistryKey.Replace("HKEY_CURRENT_USER", "HKCU:");
            RegistryKey = RegistryKey.Replace("HKEY_USERS", "HKU:");
            return RegistryKey;
        }

        /// <summary>
        /// Maps both long names and short prefixes to 00: through 03:. Long names are replaced
        /// first, so HKEY_CURRENT_USER\X becomes 01:\X and the later short-form replacements find
        /// nothing left to change.
        /// </summary>
        public static string RegistryHiveReplaceShim(string RegistryKey)
        {
            RegistryKey = RegistryKey.ToUpper();
            RegistryKey = RegistryKey.Replace("HKEY_CLASSES_ROOT", "00:");
            RegistryKey = RegistryKey.Replace("HKEY_CURRENT_USER", "01:");
            RegistryKey = RegistryKey.Replace("HKEY_LOCAL_MACHINE", "02:");
            RegistryKey = RegistryKey.Replace("HKEY_USERS", "03:");
            RegistryKey = RegistryKey.Replace("HKCR:", "00:");
            RegistryKey = RegistryKey.Replace("HKCU:", "01:");
            RegistryKey = RegistryKey.Replace("HKLM:", "02:");
            RegistryKey = RegistryKey.Replace("HKU:", "03:");
            return RegistryKey;
        }

        /// <summary>
        /// Matches the prefix case-sensitively and only at the start, so it expects
        /// RegistryHiveReplace output; HKLM:\SOFTWARE\X opens SOFTWARE\X under LocalMachine. It
        /// returns null for any other prefix, and OpenSubKey also returns null for a missing
        /// subkey. The caller is responsible for disposing the returned key.
        /// </summary>
        public static RegistryKey OpenKey(string keyPath, bool write = false)
        {
            if (keyPath.IndexOf("HKLM:") == 0)
            {
                keyPath = keyPath.Replace("HKLM:" + "\\", "");
                return Registry.LocalMachine.OpenSubKey(keyPath, write);
            }
            else if (keyPath.IndexOf("HKCR:") == 0)
            {
                keyPath = keyPath.Replace("HKCR:" + "\\", "");
                return Registry.ClassesRoot.OpenSubKey(keyPath, write);
            }
            else if (keyPath.IndexOf("HKCU:") == 0)
            {
                keyPath = keyPath.Replace("HKCU:" + "\\", "");
                return Registry.CurrentUser.OpenSubKey(keyPath, write);
            }
            else if (keyPath.IndexOf("HKU:") == 0)
            {
                keyPath = keyPath.Replace("HKU:" + "\\", "");
                return Registry.Users.OpenSubKey(keyPath, write);
            }
            return null;
        }
    }
}
