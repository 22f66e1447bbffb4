using StubInstaller.MSIUninstaller.System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
namespace StubInstaller.MSIUninstaller
{
    public class MSIUninstall
    {
        /// <summary>
        /// Performs a complete uninstall for all of EvroRia's MSI components, EvroRia and Remediator.
        /// </summary>
        /// <param name="productCodeTL"></param>
        /// <param name="upgradeCodeTL"></param>
        /// <param name="productCodeRemed"></param>
        /// <param name="upgradeCodeRemed"></param>
        /// <param name="readOnly">only in this variable right now.</param>
        public static void CompleteMSIUninstall(string productCodeTL, string upgradeCodeTL, string productCodeRemed, string upgradeCodeRemed, bool readOnly)
        {
            try
            {
                // Removing installer registrations needs admin rights, so nothing is attempted
                // without them.
                if (!IsAdministrator())
                {
                    Log.Info("Doesn't have admin privilege");
                    return;
                }
                //Find our products via the provided MSI and ARP codes.
                Dictionary<string, string> productCodes = new Dictionary<string, string>();

                Log.Info("Searching for installed EvroRia MSI codes.");
                //Find products based on the product codes we already know
                if (productCodeTL.Length > 10) { productCodes[productCodeTL] = "EvroRia"; }
                if (productCodeRemed.Length > 10) { productCodes[productCodeRemed] = "Remediator"; }

                //Find all the installed EvroRia products
                foreach (Hashtable result in MSIService.LoopInstalledProducts())
                {
                    string resultKey = result["Name"].ToString();
                    string resultValue = result["Value"].ToString();

                    if (resultKey.Trim().Contains("EvroRia"))
                    {
                        // A later source overwrites the name for the same code. Upgrade-code
                        // lookups run last, so their names win.
                        productCodes[resultValue] = resultKey;
                    }
                }

                //Find older products based on the upgrade codes (current code and previous code)
                StringBuilder tempValue = new StringBuilder();
                List<string> upgradeCodes = new List<string>();
                upgradeCodes.Add(upgradeCodeTL);
                upgradeCodes.Add(upgradeCodeRemed);

                foreach (string upgradeCodeEvroRia in upgradeCodes)
                {
                    foreach (string productCode in ListProductCodesFromUpgradeCode(upgradeCodeEvroRia))
                    {
                        tempValue.Clear();
                        GetProperty(productCode, "ProductName", tempValue);
                        productCodes[productCode] = tempValue.ToString();
                    }
                }

                foreach (KeyValuePair<string, string> productCode in productCodes)
                {
                    UninstallProduct(productCode.Value, productCode.Key, readOnly);
                }
            }
            catch (Exception ex) { Log.Exception(ex, "CompleteMSIUninstall"); }
        }
        /// <summary>
        /// Uninstalls a product. 
        /// Automates a normal MSI product removal, and provides a forced MSI removal as a back up.
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="productCode"></param>
        /// <param name="readOnly">only in this variable right now.</param>
        private static void UninstallProduct(string productName, string productCode, bool readOnly)
        {
            try
            {
                // The static caches are shared, so they must be emptied before each product.
                Cache.Clear();
                if (!IsAdministrator())
                {
                    Log.Info("Doesn't have admin privilege");
                    return;
                }
                Log.Info("Uninstalling MSI " + productName + " - " + productCode);

                //UninstallProduct String - name GET
                int UninstStatus = readOnly ? 2 : MSIService.LogandUninstallProduct(productCode);

                string DateTimeRun = DateTime.Now.ToString("0:yyyy.MM.dd.HH.mm.ss");

                //Ask the program to pull uninstall string from registry.
                //We attempt to get all of the related registy and files first, before uninstalling, because
                //we may be able to skip rapid removement if MSI does a good job of removing components already.
                if (UninstStatus == 0)
                {
                    Log.Info(string.Format("Uninstall using Windows Installer Successfull {0}", UninstStatus));
                    Removers.RegistryNFileCleanUp(productCode, productName, DateTimeRun, readOnly);
                }
                else
                {
                    Log.Info(string.Format("Uninstall using Windows Installer Failed {0}", UninstStatus));
                    Removers.RapidProductRegistryRemove2(productCode, readOnly);
                    Removers.RegistryNFileCleanUp(productCode, productName, DateTimeRun, readOnly);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "UninstallProduct");
            }
            Log.Info("Product uninstall Completed for MSI " + productName + " - " + productCode);
        }
        /// <summary>
        /// Determines whether the current Windows identity is in the Administrators role.
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Performs a MSIGetProductInfo based on property name. Uses a fallback method on failure.
        /// </summary>
        /// <param name="productCode"></param>
        /// <param name="propertyName"></param>
        /// <param name="sbBuffer"></param>
        /// <returns></returns>
        public static int GetProperty(string productCode, string propertyName, StringBuilder sbBuffer)
        {
            try
            {
                int pathBufferSize = sbBuffer.Capacity;
                sbBuffer.Length = 0;
                int statusCode = MSIService.MsiGetProductInfo(productCode, propertyName, sbBuffer, ref pathBufferSize);
                // 234: more data available
                if (statusCode == 234)
                {
                    // MsiGetProductInfo reports a length without the terminator, so one is added
                    // before retrying.
                    pathBufferSize++;
                    sbBuffer.EnsureCapacity(pathBufferSize);
                    statusCode = MSIService.MsiGetProductInfo(productCode, propertyName, sbBuffer, ref pathBufferSize);
                }
                // 1605: unknown product, 1608: unknown property
                if (statusCode == 1605 || statusCode == 1608)
                {
                    if (string.Compare(propertyName, "ProductVersion", StringComparison.Ordinal) == 0 ||
                        string.Compare(propertyName, "ProductName", StringComparison.Ordinal) == 0)
                    {
                        StringBuilder key = new StringBuilder();
                        key.Append(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\");
                        Guid productCodeTl = new Guid(productCode);
                        byte[] guidBytes = productCodeTl.ToByteArray();
                        for (int i = 0; i < guidBytes.Length; i++)
                        {
                            byte subVal = guidBytes[i];
                            // The two hex digits of each byte are swapped, so 0x3A becomes 0xA3.
                            // Applied to ToByteArray's little-endian first groups, this gives the
                            // packed GUID form.
                            var val = ((subVal & 0x0F) << 4) + ((subVal & 0xF0) >> 4);
                            key.AppendFormat("{0:X2}", val);
                        }
                        key.Append(@"\InstallProperties");

                        using (var rkInstallProps = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key.ToString().Replace("{", "").Replace("}", "")))
                        {
                            if (rkInstallProps != null)
                            {
                                string subkeyval = "DisplayName";
                                if (string.Compare(propertyName, "ProductVersion", StringComparison.Ordinal) == 0)
                                {
                                    subkeyval = "DisplayVersion";
                                }
                                var val = rkInstallProps.GetValue(subkeyval) as string;

                                if (!string.IsNullOrEmpty(val))
                                {
                                    sbBuffer.Length = 0;
                                    sbBuffer.Append(val);
                                    statusCode = 0;
                                }
                            }
                        }
                    }
                }
                return statusCode;
            }
            catch (Exception ex) { Log.Exception(ex, "GetProperty"); }
            return 99;
        }
        /// <summary>
        /// Uses the upgrade code with the MSI API to find the installed product codes.
        /// </summary>
        /// <param name="upgradeCode"></param>
        /// <returns></returns>
        public static List<string> ListProductCodesFromUpgradeCode(string upgradeCode)
        {
            List<string> rv = new List<string>();
            try
            {
                // 39 characters hold a braced GUID (38) plus its terminator.
                StringBuilder sbProductCode = new StringBuilder(39);
                for (int i = 0;; i++)
                {
                    sbProductCode.Clear();
                    int statusCode = MSIService.MsiEnumRelatedProducts(upgradeCode, 0, i, sbProductCode);
                    if (statusCode != 0) { break; }
                    string productCode = sbProductCode.ToString();
                    rv.Add(productCode);
                }
            }
            catch (Exception ex) { Log.Exception(ex, "ListProductCodesFromUpgradeCode"); }
            return rv;
        }
    }
}
