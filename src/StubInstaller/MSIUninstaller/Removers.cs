using Microsoft.Win32;
using StubInstaller.MSIUninstaller.Models;
using StubInstaller.MSIUninstaller.Services;
using StubInstaller.MSIUninstaller.System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
namespace StubInstaller.MSIUninstaller
{
    /// <summary>
    /// The readOnly flag on these methods only logs what would be deleted.
    /// </summary>
    public static class Removers
    {
        /// <summary>
        /// A rapid method to remove a product based on the product code from the registry.
        /// No logging or uninstall string run just delete.
        /// </summary>
        /// <param name="ProductCode"></param>
        public static void RapidProductRegistryRemove2(string ProductCode, bool readOnly)
        {
            Log.Info("RapidProductRegistryRemove2 started");
            // The installer registry keys use the compressed (packed) GUID form, not the braced
            // product code.
            string strGUID = GUIDUtilities.CompressGUID(ProductCode);
            // An empty compressed GUID means nothing can be matched, so no key is touched.
            if (!string.IsNullOrEmpty(strGUID))
            {
                try
                {
                    //you need permisssions to open this path
                    string rKeyLoopPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Userdata\";
                    using (RegistryKey rkeyProducts = Registry.LocalMachine.OpenSubKey(rKeyLoopPath, true))
                    {
                        if (rkeyProducts != null)
                        {
                            string[] arrayUserSID = rkeyProducts.GetSubKeyNames();
                            // Each subkey is a user SID, so the product can be registered under
                            // several users at once.
                            foreach (string keyUserSIDProduct in arrayUserSID)
                            {
                                string strKeyUninstallPath = keyUserSIDProduct + @"\Products\" + strGUID;
                                if (rkeyProducts.OpenSubKey(strKeyUninstallPath) != null)
                                {
                                    Log.Info("Deleting HKLM:" + rKeyLoopPath + strKeyUninstallPath);
                                    if (!readOnly) 
                                        rkeyProducts.DeleteSubKeyTree(strKeyUninstallPath);
                                }
                            }
                        }
                    }
                    //You should not have permisssions to open these paths
                    rKeyLoopPath = @"Installer\Products\";
                    // Opening this key writable may fail without enough rights. The shared catch
                    // then skips the HKCU step as well.
                    using (RegistryKey rkeyProducts = Registry.ClassesRoot.OpenSubKey(rKeyLoopPath, true))
                    {
                        if (rkeyProducts != null)
                        {
                            string strKeyUninstallPath = strGUID;
                            if (rkeyProducts.OpenSubKey(strKeyUninstallPath) != null)
                            {
                                Log.Info("Deleting HKCR:" + rKeyLoopPath + strKeyUninstallPath);
                                if (!readOnly)
                                    rkeyProducts.DeleteSubKeyTree(strKeyUninstallPath);
                            }
                        }
                    }
                    rKeyLoopPath = @"Software\Microsoft\Installer\Products\";
                    using (RegistryKey rkeyProducts = Registry.CurrentUser.OpenSubKey(rKeyLoopPath, true))
                    {
                        if (rkeyProducts != null)
                        {
                            string strKeyUninstallPath = strGUID;
                            if (rkeyProducts.OpenSubKey(strKeyUninstallPath) != null)
                            {
                                Log.Info("Deleting HKCU:" + rKeyLoopPath + strKeyUninstallPath);
                                if (!readOnly)
                                    rkeyProducts.DeleteSubKeyTree(strKeyUninstallPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "RapidProductRegistryRemove2");
                }
            }
            Log.Info("RapidProductRegistryRemove2 completed");
        }
        /// <summary>
        /// Cleanup the registry and files. Backs up the files before deleting, but not for registry items.
        /// Write to the cache.
        /// </summary>
        /// <param name="ProductCode"></param>
        /// <param name="ProductName"></param>
        /// <param name="DateTimeRun"></param>
        /// <param name="readOnly"></param>
        public static void RegistryNFileCleanUp(string ProductCode, string ProductName, string DateTimeRun, bool readOnly = true)
        {
            Log.Info("RegistryNFileCleanUp started");
            //Should be removed by msiexec /x. We are just double checking.
            try
            {
                ArrayList splitRemovers = MSIService.GetComponentPath(ProductCode);
                splitRemovers.AddRange(Removers.ARPEntries(ProductCode, ProductName));
                if ((splitRemovers != null) && (splitRemovers.Count > 0))
                {
                    Log.Debug("Items for consideration: ");
                    foreach (var item in splitRemovers) { Log.Debug(item.ToString()); }
                    // The deletes read only from Cache, so BackupFiles has to fill it first.
                    BackupFiles(splitRemovers, ProductCode);
                    DeleteFilesFromCache(ProductCode, readOnly);
                    DeleteDirectoriesFromCache(ProductCode, readOnly);
                    DeleteRegistryKeysFromCache(ProductCode, readOnly);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "RegistryNFileCleanUp");
            }
            Log.Info("RegistryNFileCleanUp completed");
        }
        /// <summary>
        /// Backup the files to the rollback folder. We don't backup dirs, but we record them for deleteion.
        /// </summary>
        /// <param name="Items"></param>
        /// <param name="ProductCode"></param>
        public static void BackupFiles(ArrayList Items, string ProductCode)
        {
            foreach (string DelString in Items)
            {
                try
                {
                    // Items of two characters or fewer are skipped, because Substring(0, 2) in
                    // BackUpRegistry needs at least two characters.
                    if (!string.IsNullOrEmpty(DelString) && DelString.Length > 2)
                    {
                        // Check if the first character of DelString is not a number, nor the '-' of the -1 root
                        if (!DelString.Substring(0, 1).All(char.IsNumber) && !DelString.StartsWith("-"))
                        {
                            // Directory Path GET
                            string sDirPath = Path.GetDirectoryName(DelString);
                            // A path under the service folder queues its whole parent directory
                            // for recursive deletion, rather than the file alone.
                            if (DelString.Contains(AppPaths.ServiceFolderPath) && Directory.Exists(sDirPath))
                            {
                                // Capture directory
                                Cache.DirectoryItems[sDirPath] = 1;
                            }
                            else if (File.Exists(DelString))
                            {
                                // Back up the file
                                string sFileRenameString = @"$DirectoryPath\FileBackup\" + DelString.Replace(":", "");
                                Directory.CreateDirectory(Path.GetDirectoryName(sFileRenameString));
                                File.Copy(DelString, sFileRenameString, true);
                                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(DelString);
                                WriteFilesToCache(fileVersion.InternalName, fileVersion.FileVersion, DelString, sFileRenameString);
                            }
                        }
                        else
                        {
                            // Assume the registry files are at the exact location provided by MSI
                            BackUpRegistry(DelString, false, ProductCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "BackupFiles");
                }
            }
        }
        /// <summary>
        /// Read the registry items into an array to be deleted with the registry remover method.
        /// </summary>
        /// <param name="Item"></param>
        /// <param name="DeleteParent"></param>
        /// <param name="ProductCode"></param>
        public static void BackUpRegistry(string Item, bool DeleteParent, string ProductCode)
        {
            try
            {
                //Fix for -1 registry format for self installing files.
                switch (Item.Substring(0, 2))
                {
                    // A "-1" root depends on how the product was assigned: per-user maps to HKCU,
                    // and anything else maps to HKLM.
                    case "-1":
                        switch (MSIService.GetMSIProductInformation(ProductCode, "AssignmentType"))
                        //Assignment Type 
                        //Determines whether the MSI product is assigned to the current user or to all users, 
                        //or the privilege level of the package. Can be one of the following values:
                        //0   The package is assigned per-user.
                        //1	The package is assigned per-machine.
                        {
                            case "0":
                                Item = Item.Replace("-1:", "HKCU:");
                                break;
                            case "1":
                                Item = Item.Replace("-1:", "HKLM:");
                                break;
                            default:
                                Item = Item.Replace("-1:", "HKLM:");
                                break;
                        }
                        break;
                    case "00":
                        Item = Item.Replace("00:", "HKCR:");
                        break;
                    case "01":
                        Item = Item.Replace("01:", "HKCU:");
                        break;
                    case "02":
                        Item = Item.Replace("02:", "HKLM:");
                        break;
                    case "03":
                        Item = Item.Replace("03:", "HKU:");
                        break;
                    case "20":
                        Item = Item.Replace("20:", "HKCR:");
                        break;
                    case "21":
                        Item = Item.Replace("21:", "HKCU:");
                        break;
                    case "22":
                        Item = Item.Replace("22:", "HKLM:");
                        break;
                    case "23":
                        Item = Item.Replace("23:", "HKU:");
                        break;
                }

                //RowPath GET
                string RegRoot = Item.Substring(0, Item.LastIndexOf(@"\"));
                //Value GET
                string RegValue = Item.Substring(Item.LastIndexOf(@"\") + 1, Item.Length - Item.LastIndexOf(@"\") - 1);

                bool FoundRegistry = CheckRegistryValueExists(RegRoot, RegValue);
                string RegValueType = "";

                //This loop will remove a key parent if we can't find the value.
                //Some keys don't have any valules, so we neeed to remove the parent.
                //Does not go more than 3 levels.
                if (!FoundRegistry)
                {
                    bool keepgoing = true;
                    int spos = 0;
                    int qpos = Item.IndexOf(@"\", spos) + 1;
                    while (keepgoing)
                    {
                        //Test the parent
                        string NRegRoot = Item.Substring(0, qpos);
                        string NRegValue = Item.Substring(qpos, Item.Length - qpos);
                        FoundRegistry = CheckRegistryValueExists(NRegRoot, NRegValue);
                        if (!FoundRegistry)
                        {
                            spos = qpos;
                            qpos = Item.IndexOf(@"\", spos) + 1;
                            // IndexOf returns -1 when no backslash remains, so qpos becomes 0 and
                            // the loop ends.
                            if (qpos == 0 || NRegRoot == "")
                            {
                                keepgoing = false;
                            }
                        }
                        else
                        {
                            keepgoing = false;
                            RegRoot = NRegRoot;
                            RegValue = NRegValue;
                            RegValueType = RegistryService.GetType(Item.Substring(0, Item.IndexOf(@":")), RegRoot.Substring(RegRoot.IndexOf(@":") + 2), RegValue, 256);
                        }
                    }
                }
                //---------------

                if (FoundRegistry)
                {
                    //64 bit arch with HKLM\SOFTWARE
                    // The same found value is checked in both views. It can therefore be cached
                    // twice, once for the native key and once for the WOW6432Node key.
                    RegValueType = RegistryService.GetType(Item.Substring(0, Item.IndexOf(@":")), RegRoot.Substring(RegRoot.IndexOf(@":") + 2), RegValue, 256);
                    if (RegValueType != "NA") { WriteRegistryToCache(RegValueType, RegRoot, RegValue, DeleteParent); }

                    //64 bit arch with HKCR
                    // Lowering the case lets "software\" match whatever casing the path had. The
                    // HKCR prefix is then rewritten in both cases.
                    RegRoot = RegRoot.ToLower();
                    RegRoot = RegRoot.Replace(@"software\", @"software\wow6432node\");
                    RegRoot = RegRoot.Replace(@"HKCR:", @"HKCR:\WOW6432node\");
                    RegRoot = RegRoot.Replace(@"hkcr:", @"HKCR:\WOW6432node\");
                    RegValueType = RegistryService.GetType(Item.Substring(0, Item.IndexOf(@":")), RegRoot.Substring(RegRoot.IndexOf(@":") + 2), RegValue, 256);
                    if (RegValueType != "NA") { WriteRegistryToCache(RegValueType, RegRoot, RegValue, DeleteParent); }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "BackUpRegistry");
            }
        }
        /// <summary>
        /// Writes to the created list of fileitems
        /// </summary>
        /// <param name="FileNamePath"></param>
        /// <param name="FileVersion"></param>
        /// <param name="FileBackupLocation"></param>
        /// <param name="FileDestination"></param>
        public static void WriteFilesToCache(string FileNamePath, string FileVersion, string FileBackupLocation, string FileDestination)
        {
            FileItem oitem = new FileItem
            {
                FileName = FileNamePath,
                FileVersion = FileVersion,
                FileBackupLocation = FileBackupLocation,
                FileDestination = FileDestination
            };
            Cache.FileItems.Add(oitem);
        }
        /// <summary>
        /// Writes to the created list of registryitems
        /// </summary>
        /// <param name="RegistryType"></param>
        /// <param name="RegRoot"></param>
        /// <param name="RegValue"></param>
        /// <param name="DeleteParent"></param>
        public static void WriteRegistryToCache(string RegistryType, string RegRoot, string RegValue, bool DeleteParent)
        {
            try
            {
                string sReconstructRegistryValue = "";
                using (RegistryKey Reg = RegistryService.OpenKey(RegRoot, true))
                {
                    if (Reg != null)
                    {
                        switch (RegistryType)
                        {
                            case "String":
                                sReconstructRegistryValue = Reg.GetValue(RegValue).ToString();
                                break;
                            case "MultiString":
                                //Multistring needs to be under a different type.
                                //Need to split out with ';' and then put back together with ';'
                                string[] strarray = (string[])Reg.GetValue(RegValue);
                                // Example: { "a", "b" } is stored as "a;b".
                                for (int i = 0; i < strarray.Length; i++)
                                {
                                    string str = strarray[i];
                                    sReconstructRegistryValue = sReconstructRegistryValue + str + @";";
                                }
                                // The separator after the last element is trimmed off; an empty list has none.
                                if (strarray.Length > 0)
                                    sReconstructRegistryValue = sReconstructRegistryValue.Substring(0, sReconstructRegistryValue.Length - 1);
                                break;
                            case "Binary":
                                //binary
                                byte[] strarraybin = (byte[])Reg.GetValue(RegValue);
                                for (int i = 0; i < strarraybin.Length; i++)
                                {
                                    string str = strarraybin[i].ToString("X2");
                                    sReconstructRegistryValue = sReconstructRegistryValue + str + @",";
                                }
                                if (strarraybin.Length > 0)
                                    sReconstructRegistryValue = sReconstructRegistryValue.Substring(0, sReconstructRegistryValue.Length - 1);
                                break;
                            default:
                                sReconstructRegistryValue = Reg.GetValue(RegValue).ToString();
                                break;
                        }
                        RegistryItem oitem = new RegistryItem
                        {
                            RegistryHive = RegRoot,
                            RegistryDeleteParent = DeleteParent,
                            RegistryType = RegistryType,
                            RegistryName = RegValue,
                            RegistryValue = sReconstructRegistryValue
                        };
                        Cache.RegistryItems.Add(oitem);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "WriteRegistryToCache");
            }
        }
        /// <summary>
        /// Open the registry and see if it exists.
        /// </summary>
        /// <param name="RegRoot"></param>
        /// <param name="RegValue"></param>
        /// <returns>boolean</returns>
        public static bool CheckRegistryValueExists(string RegRoot, string RegValue)
        {
            bool valueExists = false;
            using (RegistryKey Reg = RegistryService.OpenKey(RegRoot, false))
            {
                valueExists = (Reg != null && Reg.GetValue(RegValue) != null);
            }
            if (!valueExists)
            {
                RegRoot = RegRoot.ToLower();
                RegValue = RegValue.ToLower();
                RegRoot = RegRoot.Replace(@"software\", @"software\wow6432node\");
                RegRoot = RegRoot.Replace(@"hkcr:\", @"hkcr:\wow6432node\");
                using (RegistryKey Reg = RegistryService.OpenKey(RegRoot, false))
                {
                    valueExists = (Reg != null && Reg.GetValue(RegValue) != null);
                }
            }
            return valueExists;
        }
        /// <summary>
        /// Remove registry keys and values in the cache.
        /// </summary>
        /// <param name="ProductCode"></param>
        public static void DeleteRegistryKeysFromCache(string ProductCode, bool readOnly)
        {
            string results = "";
            foreach (RegistryItem RegistryItem in Cache.RegistryItems)
            {
                try
                {
                    if (RegistryItem.RegistryDeleteParent)
                    {
                        if (!readOnly)
                            results = PowerShell.DelKey(RegistryItem.RegistryHive);
                    }
                    else
                    {
                        if (!readOnly)
                            results = PowerShell.RemItemProp(RegistryItem.RegistryHive, RegistryItem.RegistryName);
                    }
                    Log.Info("Delete " + RegistryItem.RegistryHive + @" \ " + RegistryItem.RegistryName + " : " + results);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DeleteRegistryKeysFromCache");
                }
            }
        }
        /// <summary>
        /// Remove files in the cache by filename.
        /// </summary>
        /// <param name="ProductCode"></param>
        public static void DeleteFilesFromCache(string ProductCode, bool readOnly)
        {
            foreach (FileItem Fileitem in Cache.FileItems)
            {
                try
                {
                    if (File.Exists(Fileitem.FileBackupLocation))
                    {
                        Log.Info("Deleting " + Fileitem.FileBackupLocation);
                        if (!readOnly)
                            File.Delete(Fileitem.FileBackupLocation);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DeleteFilesFromCache");
                }
            }
        }
        /// <summary>
        /// Remove directories in the cache by filename.
        /// </summary>
        /// <param name="ProductCode"></param>
        public static void DeleteDirectoriesFromCache(string ProductCode, bool readOnly)
        {
            foreach (KeyValuePair<string, int> Folderitem in Cache.DirectoryItems)
            {
                try
                {
                    if (Directory.Exists(Folderitem.Key))
                    {
                        Log.Info("Deleting " + Folderitem.Key);
                        if (!readOnly)
                            Directory.Delete(Folderitem.Key, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "DeleteDirectoriesFromCache");
                }
            }
        }
        /// <summary>
        /// Find ARP Entries. and call subsequent methods to find registry key paths on shims reg keys under either WOW6432node or not.
        /// </summary>
        /// <param name="ProductCode"></param>
        /// <param name="ProductName"></param>
        /// <returns></returns>
        public static ArrayList ARPEntries(string ProductCode, string ProductName)
        {
            //get Uninstalls
            ArrayList rv = new ArrayList();
            string regARPUninstall = @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            //Uninstall String - name GET
            if (ProductName.Length > 0)
            {
                string regARPUninstallLookup = regARPUninstall + ProductName;
                if (!PowerShell.TestPath(regARPUninstallLookup))
                {
                    //find full list and search using "-lk" method.
                    //Could be using This case $(ProductCode) image when it should be $(ProductName)
                    ArrayList ARPItems = ARPFindDisplayName(regARPUninstall, ProductName);
                    if (ARPItems != null) { rv.AddRange(ARPItems); }
                }
                else
                {
                    rv.AddRange(ShimRegistryCollection(regARPUninstallLookup));
                }
            }
            if (PowerShell.TestPath(regARPUninstall + ProductCode))
            {
                rv.AddRange(ShimRegistryCollection(regARPUninstall + ProductCode));
            }
            return rv;
        }
        /// <summary>
        /// Loop all uninstall strings and find the matching display name.
        /// </summary>
        /// <param name="ARPUninstall"></param>
        /// <param name="ProductName"></param>
        /// <returns></returns>
        public static ArrayList ARPFindDisplayName(string ARPUninstall, string ProductName)
        {
            //Replace the HKLM: with a blank to create a search key path
            string regKLoopPath = ARPUninstall.Replace("HKLM:\\", "");
            using (RegistryKey rkeyProducts = Registry.LocalMachine.OpenSubKey(regKLoopPath, true))
            {
                if (rkeyProducts != null)
                {
                    const bool bwritable = false; //open key read-only
                    string[] arrayUninstallKey = rkeyProducts.GetSubKeyNames();
                    foreach (string UninstallKey in arrayUninstallKey)
                    {
                        string sKeyUninstallPath = UninstallKey ?? "";
                        using (RegistryKey rkeyUninstall = rkeyProducts.OpenSubKey(sKeyUninstallPath, bwritable))
                        {
                            // Find a matching display name
                            if (rkeyUninstall != null && (rkeyUninstall.GetValue("DisplayName", "") as string) == ProductName)
                            {
                                return ShimRegistryCollection(ARPUninstall + UninstallKey);
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Loops over all of the shim HKLM registry paths for the most junk.
        /// </summary>
        /// <param name="RegistryRoot"></param>
        /// <returns></returns>
        public static ArrayList ShimLoop(string RegistryRoot)
        {
            //shim32 support for WOW6432node
            ArrayList ReturnValues = new ArrayList();
            string sKeyBase = RegistryService.RegistryHiveReplace(RegistryRoot);
            using (RegistryKey rkBase = RegistryService.OpenKey(sKeyBase, false))
            {
                if (rkBase != null)
                {
                    foreach (string i in rkBase.GetValueNames())
                    {
                        // Strips the "@{" and "}" wrapping that PowerShell-style value names may
                        // carry.
                        string t = i.Replace("@{", "");
                        t = t.Replace("}", "");
                        ReturnValues.Add($@"{RegistryService.RegistryHiveReplaceShim(sKeyBase)}\{t.Trim()}");
                    }

                    string subs = PowerShell.DirRecurse(sKeyBase);
                    if (!string.IsNullOrEmpty(subs))
                    {
                        // Subkey paths come back separated by spaces, so a path that contains a
                        // space is split apart.
                        foreach (string u in subs.Split(new[] { " " }, StringSplitOptions.None))
                        {
                            using (RegistryKey rkSub = RegistryService.OpenKey(u, false))
                            {
                                if (rkSub != null)
                                {
                                    foreach (string i in rkSub.GetValueNames())
                                    {
                                        ReturnValues.Add($@"{RegistryService.RegistryHiveReplaceShim(u)}\{i.Trim()}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ReturnValues;
        }
        /// <summary>
        /// Get registkey paths and values on shim 32 registry entries under either WOW6432node or not.  
        /// Calls subsequent method to run the loop.
        /// </summary>
        /// <param name="Registrykey"></param>
        /// <returns></returns>
        public static ArrayList ShimRegistryCollection(string Registrykey)
        {
            ArrayList Shim32EntriesCollection = new ArrayList();
            if (!string.IsNullOrEmpty(Registrykey))
            {
                //Replace the HKLM: with HKEY_LOCAL_MACHINE:
                string sKey64Base = RegistryService.RegistryHiveReplace(Registrykey);
                ArrayList shimLook64 = ShimLoop(sKey64Base);
                if (shimLook64.Count > 0) { Shim32EntriesCollection.AddRange(shimLook64); }

                //get back to HLKM: again for registry POSH
                string sKey32Base = sKey64Base.ToLower();
                sKey32Base = sKey32Base.Replace(@"software\", @"software\wow6432node\");
                sKey32Base = sKey32Base.Replace(@"HKCR:", @"HKCR:\WOW6432node\");
                sKey32Base = sKey32Base.Replace(@"hkcr:", @"HKCR:\WOW6432node\");
                sKey32Base = RegistryService.RegistryHiveReplace(sKey32Base);
                ArrayList shimLook32 = ShimLoop(sKey32Base);
                if (shimLook32.Count > 0) { Shim32EntriesCollection.AddRange(shimLook32); }
            }
            return Shim32EntriesCollection;
        }
    }
}
