/*
 * Wraps Windows Installer calls from msi.dll to list installed products, read product properties,
 * remove a product with no UI, and collect file paths of components that belong to one product
 * only. Listing runs the parameterless MsiEnumProducts, then MsiGetProductInfoExtended turns each
 * code into a Name/Value/Description hashtable; LoopInstalledProducts does both and stores the
 * results in two static lists. Component paths come from GetComponentList, filtered by
 * MsiGetComponentPath and SharedComponents. The enumeration loops advance an index from zero until
 * the call returns a stopping code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;

namespace StubInstaller.MSIUninstaller.System
{
    public class MSIService
    {

        #region DLLImports

        [DllImport("msi.dll")]
        public static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll")]
        public static extern int MsiConfigureProduct(string szProduct, int iInstallLevel, int eInstallState);

        [DllImport("msi.dll", SetLastError = true)]
        public static extern int MsiSetInternalUI(INSTALLUILEVEL dwUILevel, ref int phWnd);

        [DllImport("msi.dll")]
        public static extern int MsiEnumComponents(int iComponentIndex, StringBuilder lpComponentBuf);

        [DllImport("msi.dll")]
        public static extern int MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref int pcchBuf);

        [DllImport("msi.dll")]
        public static extern int MsiEnumClients(string szComponent, int iProductIndex, StringBuilder lpProductBuf);

        #endregion

        #region Definitions

        public enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,
            INSTALLSTATE_BADCONFIG = -6,
            INSTALLSTATE_INCOMPLETE = -5,
            INSTALLSTATE_SOURCEABSENT = -4,
            INSTALLSTATE_MOREDATA = -3,
            INSTALLSTATE_INVALIDARG = -2,
            INSTALLSTATE_UNKNOWN = -1,
            INSTALLSTATE_BROKEN = 0,
            INSTALLSTATE_ADVERTISED = 1,
            INSTALLSTATE_REMOVED = 1,
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_SOURCE = 4,
            INSTALLSTATE_DEFAULT = 5
        }

        public enum INSTALLUILEVEL
        {
            INSTALLUILEVEL_NOCHANGE = 0,
            INSTALLUILEVEL_DEFAULT = 1,
            INSTALLUILEVEL_NONE = 2,
            INSTALLUILEVEL_BASIC = 3,
            INSTALLUILEVEL_REDUCED = 4,
            INSTALLUILEVEL_FULL = 5,
            INSTALLUILEVEL_ENDDIALOG = 128,
            INSTALLUILEVEL_PROGRESSONLY = 64,
            INSTALLUILEVEL_HIDECANCEL = 32,
            INSTALLUILEVEL_SOURCERESONLY = 256
        }

        public enum INSTALLLEVEL
        {
            INSTALLLEVEL_DEFAULT = 0,
            INSTALLLEVEL_MINIMUM = 1,
            INSTALLLEVEL_MAXIMUM = 0xFFFF
        }


        #endregion

        #region Methods

        /// <summary>
        /// Turns the installer UI off for this process, then asks MsiConfigureProduct to move the
        /// product to the absent state, which removes it. The returned int is the installer's
        /// result code, 0 on success. The return of MsiSetInternalUI is ignored, and the UI level
        /// stays set for later installer calls in the process.
        /// </summary>
        public static int LogandUninstallProduct(string szProductCode)
        {
            int hWnd = 0;
            MsiSetInternalUI(INSTALLUILEVEL.INSTALLUILEVEL_NONE, ref hWnd);

            return MsiConfigureProduct(szProductCode, (int)INSTALLLEVEL.INSTALLLEVEL_MINIMUM, (int)INSTALLSTATE.INSTALLSTATE_ABSENT);
        }

        /// <summary>
        /// Written by LoopInstalledProducts; each call replaces both lists rather than appending to
        /// them.
        /// </summary>
        public static ArrayList AllProductCodes = new ArrayList();
        public static ArrayList HashArray = new ArrayList();

        public static ArrayList LoopInstalledProducts()
        {
            AllProductCodes = MsiEnumProducts();
            HashArray = MsiGetProductInfoExtended(AllProductCodes);

            return HashArray;
        }

        /// <summary>
        /// Reads one named product property into a 1024-character buffer. Any nonzero return yields
        /// the literal Unknown, so callers never get null.
        /// </summary>
        public static string GetMSIProductInformation(string szProductCode, string szInformationRequested)
        {
            string sInformation = "";
            StringBuilder sbValueBuf = new StringBuilder(1024);
            int buflen = 1024;
            if (MsiGetProductInfo(szProductCode, szInformationRequested, sbValueBuf, ref buflen) == 0)
            {
                sInformation = sbValueBuf.ToString();
            }
            else
            {
                sInformation = "Unknown";
            }
            return sInformation;
        }

        /// <summary>
        /// Builds one Hashtable per code with the keys Name, Value, Description and ExtensionPoint,
        /// where Value and Description both hold the product code. An empty name becomes Name not
        /// available; a failed lookup already arrives as Unknown.
        /// </summary>
        public static ArrayList MsiGetProductInfoExtended(ArrayList alAllProductCodes)
        {
            ArrayList MSIArray = new ArrayList();
            string productname = "";
            foreach (string x in alAllProductCodes)
            {
                productname = GetMSIProductInformation(x, "ProductName");
                if (productname == "")
                {
                    productname = "Name not available";
                }
                Hashtable ht = new Hashtable();
                ht.Add("Name", productname);
                ht.Add("Value", x);
                ht.Add("Description", x);
                ht.Add("ExtensionPoint", "<Default/><Icon>@resource.dll,-104</Icon>");
                MSIArray.Add(ht);
            }
            return MSIArray;
        }


        /// <summary>
        /// Parameterless overload, told apart from the msi.dll import by its signature. The
        /// 39-character buffer fits a braced product code and its terminator. Codes are kept for
        /// every index whose call returns 0, and the loop ends only when a call returns 259.
        /// </summary>
        public static ArrayList MsiEnumProducts()
        {
            int iReturnVal = 0;
            int iCount = 0;

            StringBuilder sProductBuf = new StringBuilder(39);


            ArrayList MSIArray = new ArrayList();

            while (iReturnVal != 259)
            {
                iReturnVal = MsiEnumProducts(iCount, sProductBuf);
                if (iReturnVal == 0)
                {
                    MSIArray.Add(sProductBuf.ToString());
                }
                iCount += 1;

            }
            return MSIArray;

        }


        /// <summary>
        /// Returns the key paths of components installed for the product. It skips components whose
        /// call returns INSTALLSTATE_UNKNOWN or an empty path, paths ending in a backslash, and
        /// components that SharedComponents reports as used by another product. GetComponentList
        /// covers every component on the machine, so this makes one MsiGetComponentPath call per
        /// component.
        /// </summary>
        public static ArrayList GetComponentPath(string szProductCode)
        {
            int iValueSize = 1024;
            StringBuilder sbValueBuf = new StringBuilder(1024);
            ArrayList alComponentPath = new ArrayList();

            foreach (string sComp in GetComponentList())
            {
                // Reset on each pass because the call writes the length back through the ref
                // parameter.
                iValueSize = 1024;
                sbValueBuf.Clear();
                int iResult = MsiGetComponentPath(szProductCode, sComp, sbValueBuf, ref iValueSize);

                string sbtmp = sbValueBuf.ToString().ToLower();

                if (iResult != (int)INSTALLSTATE.INSTALLSTATE_UNKNOWN && sbtmp != "")
                {
                    // Only the last character is tested, so folder paths are left out. The
                    // empty-string test above keeps the start index from going negative. The
                    // lowered copy is used only for tests; the path is stored in its original
                    // casing.
                    if (sbtmp.IndexOf("\\", sbtmp.Length - 1, 1) == -1)
                    {
                        if (!SharedComponents(sComp, szProductCode))
                        {
                            alComponentPath.Add(sbValueBuf.ToString());
                        }
                    }
                }

            }
            return alComponentPath;

        }

        /// <summary>
        /// Index 0 is read once before the loop. After that the index advances only on success, and
        /// the first nonzero return ends enumeration, so the list is empty when the first call
        /// fails.
        /// </summary>
        public static ArrayList GetComponentList()
        {
            StringBuilder sbBuf = new StringBuilder(40);
            ArrayList aComponentList = new ArrayList();
            int iReturnValue = 0;
            int iIndex = 1;

            iReturnValue = MsiEnumComponents(0, sbBuf);
            if (iReturnValue == 0)
            {
                aComponentList.Add(sbBuf.ToString());
            }
            while (iReturnValue == 0)
            {
                iReturnValue = MsiEnumComponents(iIndex, sbBuf);
                if (iReturnValue == 0)
                {
                    aComponentList.Add(sbBuf.ToString());
                    iIndex++;
                }

            }

            return aComponentList;
        }

        /// <summary>
        /// Returns true as soon as any client of the component is a product other than
        /// szProductCode. Returns false when enumeration ends with only that product, or no
        /// product, as a client. The comparison is an exact, case-sensitive string match.
        /// </summary>
        public static bool SharedComponents(string szComponent, string szProductCode)
        {

            bool foundit = false;
            StringBuilder ProductBuf = new StringBuilder(1024);
            int iiReturnValue = 0;
            int iiIndex = 0;
            while ((foundit == false) && (iiReturnValue == 0))
            {
                ProductBuf.Remove(0, ProductBuf.Length);
                iiReturnValue = MsiEnumClients(szComponent, iiIndex, ProductBuf);
                if ((iiReturnValue == 0) && szProductCode != ProductBuf.ToString())
                {
                    foundit = true;
                }
                iiIndex += 1;
            }
            return foundit;
        }

        #endregion
    }
}
