/*
 * Stand-in for Windows Installer (msi.dll), built as libmsi.so for Mono's DllImport("msi.dll"):
 * the functions MSIService imports, on a machine with no installed products and no components.
 * Build: gcc -shared -fPIC -o libmsi.so msi.c
 */
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define INSTALLSTATE_UNKNOWN -1
#define INSTALLUILEVEL_DEFAULT 1

int MsiEnumProducts(int index, void *productBuf) { return ERROR_NO_MORE_ITEMS; }
int MsiEnumRelatedProducts(const void *upgradeCode, int reserved, int index, void *productBuf) { return ERROR_NO_MORE_ITEMS; }
int MsiEnumComponents(int index, void *componentBuf) { return ERROR_NO_MORE_ITEMS; }
int MsiEnumClients(const void *component, int index, void *productBuf) { return ERROR_NO_MORE_ITEMS; }
int MsiGetProductInfo(const void *product, const void *property, void *valueBuf, int *valueLength) { return ERROR_UNKNOWN_PRODUCT; }
int MsiConfigureProduct(const void *product, int installLevel, int installState) { return ERROR_UNKNOWN_PRODUCT; }
int MsiGetComponentPath(const void *product, const void *component, void *pathBuf, int *pathLength) { return INSTALLSTATE_UNKNOWN; }
/* Returns the UI level that was in force before the call. */
int MsiSetInternalUI(int uiLevel, int *window) { return INSTALLUILEVEL_DEFAULT; }
