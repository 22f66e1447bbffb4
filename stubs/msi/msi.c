/*
 * Stand-in for Windows Installer (msi.dll), built as libmsi.so for Mono's DllImport("msi.dll"):
 * the functions MSIService imports, on the installed products kept in the folder $MSI_PRODUCTS
 * (none when it is not set). One text file a product, named by its product code, one line each:
 *   Name=Value                  a property: ProductName, UpgradeCode, AssignmentType, ...
 *   UninstallResult=1603        what its uninstall returns (0 when the line is missing)
 *   Component={code} key path   a component and its key path: a file path, or a registry path
 *                               in the form 02:\SOFTWARE\Key\Value; with none it is absent
 * A successful uninstall removes the product's file, and with it its component registrations.
 * Under Mono the imports without a CharSet pass UTF-8 strings, the CharSet.Unicode ones UTF-16.
 * Build: gcc -shared -fPIC -o libmsi.so msi.c
 */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_MOREDATA -3
#define INSTALLSTATE_ABSENT 2
#define INSTALLSTATE_LOCAL 3
#define CODE_LENGTH 38
#define LINE_LENGTH 4096

static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */

static int is_product(const struct dirent *entry) { return entry->d_name[0] != '.'; }

/* Copies the index-th product code, in name order, to code; 0 when there is none. */
static int product_at(int index, char *code)
{
    const char *folder = getenv("MSI_PRODUCTS");
    struct dirent **names;
    int count = folder ? scandir(folder, &names, is_product, alphasort) : -1, found = 0;
    for (int i = 0; i < count; i++)
    {
        if (i == index)
        {
            snprintf(code, CODE_LENGTH + 1, "%s", names[i]->d_name);
            found = 1;
        }
        free(names[i]);
    }
    if (count >= 0)
        free(names);
    return found;
}

static void product_path(const char *product, char *path)
{
    snprintf(path, LINE_LENGTH, "%s/%s", getenv("MSI_PRODUCTS") ? getenv("MSI_PRODUCTS") : "", product);
}

/*
 * Copies to value the rest of the index-th line of the product's file that starts with prefix.
 * Returns 1 when found, 0 when not, ERROR_UNKNOWN_PRODUCT when the product is not installed.
 */
static int product_line(const char *product, const char *prefix, int index, char *value)
{
    char path[LINE_LENGTH], line[LINE_LENGTH];
    product_path(product, path);
    FILE *file = getenv("MSI_PRODUCTS") && product[0] ? fopen(path, "r") : NULL;
    if (!file)
        return ERROR_UNKNOWN_PRODUCT;
    int found = 0;
    while (!found && fgets(line, sizeof line, file))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, prefix, strlen(prefix)) == 0 && index-- == 0)
        {
            strcpy(value, line + strlen(prefix));
            found = 1;
        }
    }
    fclose(file);
    return found;
}

/* Copies to keyPath the key path of the component when the product has it; returns 1 then. */
static int component_of(const char *product, const char *component, char *keyPath)
{
    char entry[LINE_LENGTH];
    for (int i = 0; product_line(product, "Component=", i, entry) == 1; i++)
    {
        if (strncasecmp(entry, component, CODE_LENGTH) == 0 && strlen(component) == CODE_LENGTH)
        {
            strcpy(keyPath, entry + CODE_LENGTH + strspn(entry + CODE_LENGTH, " "));
            return 1;
        }
    }
    return 0;
}

/* Converts between Mono's UTF-16 strings and UTF-8; returns the bytes written to output. */
static size_t convert(const char *to, const char *from, const void *input, size_t inputBytes, void *output, size_t outputBytes)
{
    iconv_t converter = iconv_open(to, from);
    char *in = (char *)input, *out = output;
    size_t left = outputBytes;
    iconv(converter, &in, &inputBytes, &out, &left);
    iconv_close(converter);
    return outputBytes - left;
}

static void narrow(const uint16_t *wide, char *text)
{
    size_t length = 0;
    while (wide[length])
        length++;
    text[convert("UTF-8", "UTF-16LE", wide, length * 2, text, LINE_LENGTH - 1)] = 0;
}

/* Writes text to buffer when it and its terminator fit in *length characters; sets *length. */
static int widen(const char *text, uint16_t *buffer, int *length)
{
    uint16_t wide[LINE_LENGTH];
    int needed = (int)(convert("UTF-16LE", "UTF-8", text, strlen(text), wide, sizeof wide - 2) / 2);
    int fits = needed < *length;
    if (fits)
    {
        memcpy(buffer, wide, needed * 2);
        buffer[needed] = 0;
    }
    *length = needed;
    return fits ? ERROR_SUCCESS : ERROR_MORE_DATA;
}

int MsiEnumProducts(int index, char *productBuf)
{
    return product_at(index, productBuf) ? ERROR_SUCCESS : ERROR_NO_MORE_ITEMS;
}

int MsiGetProductInfo(const uint16_t *product, const uint16_t *property, uint16_t *valueBuf, int *valueLength)
{
    char code[LINE_LENGTH], prefix[LINE_LENGTH], value[LINE_LENGTH];
    narrow(product, code);
    narrow(property, prefix);
    strcat(prefix, "=");
    int found = product_line(code, prefix, 0, value);
    if (found != 1)
        return found == 0 ? ERROR_UNKNOWN_PROPERTY : ERROR_UNKNOWN_PRODUCT;
    return widen(value, valueBuf, valueLength);
}

int MsiEnumRelatedProducts(const uint16_t *upgradeCode, int reserved, int index, uint16_t *productBuf)
{
    char wanted[LINE_LENGTH], code[CODE_LENGTH + 1], value[LINE_LENGTH];
    narrow(upgradeCode, wanted);
    for (int i = 0; product_at(i, code); i++)
    {
        if (product_line(code, "UpgradeCode=", 0, value) == 1 && strcasecmp(value, wanted) == 0 && index-- == 0)
        {
            int length = CODE_LENGTH + 1;
            return widen(code, productBuf, &length);
        }
    }
    return ERROR_NO_MORE_ITEMS;
}

/* Uninstalls the product: the stand-in knows only this install state (2, absent). */
int MsiConfigureProduct(const char *product, int installLevel, int installState)
{
    char path[LINE_LENGTH], result[LINE_LENGTH];
    int found = product_line(product, "UninstallResult=", 0, result);
    if (found == ERROR_UNKNOWN_PRODUCT)
        return ERROR_UNKNOWN_PRODUCT;
    int status = found ? atoi(result) : ERROR_SUCCESS;
    if (status == ERROR_SUCCESS)
    {
        product_path(product, path);
        remove(path);
    }
    return status;
}

/* Returns the UI level that was in force before the call; 0 (no change) keeps it. */
int MsiSetInternalUI(int uiLevel, int *window)
{
    int previous = ui_level;
    if (uiLevel != 0)
        ui_level = uiLevel;
    return previous;
}

/* The index-th distinct component of all products. */
int MsiEnumComponents(int index, char *componentBuf)
{
    char code[CODE_LENGTH + 1], entry[LINE_LENGTH], earlier[LINE_LENGTH], keyPath[LINE_LENGTH];
    for (int i = 0; product_at(i, code); i++)
    {
        for (int j = 0; product_line(code, "Component=", j, entry) == 1; j++)
        {
            entry[CODE_LENGTH] = 0;
            int seen = 0;
            for (int k = 0; k < i && !seen; k++)
                seen = product_at(k, earlier) && component_of(earlier, entry, keyPath);
            if (!seen && index-- == 0)
            {
                strcpy(componentBuf, entry);
                return ERROR_SUCCESS;
            }
        }
    }
    return ERROR_NO_MORE_ITEMS;
}

int MsiGetComponentPath(const char *product, const char *component, char *pathBuf, int *pathLength)
{
    char keyPath[LINE_LENGTH];
    if (!component_of(product, component, keyPath))
        return INSTALLSTATE_UNKNOWN;
    if (!keyPath[0])
        return INSTALLSTATE_ABSENT;
    int fits = (int)strlen(keyPath) < *pathLength;
    if (fits)
        strcpy(pathBuf, keyPath);
    *pathLength = (int)strlen(keyPath);
    return fits ? INSTALLSTATE_LOCAL : INSTALLSTATE_MOREDATA;
}

int MsiEnumClients(const char *component, int index, char *productBuf)
{
    char code[CODE_LENGTH + 1], keyPath[LINE_LENGTH];
    for (int i = 0; product_at(i, code); i++)
    {
        if (component_of(code, component, keyPath) && index-- == 0)
        {
            strcpy(productBuf, code);
            return ERROR_SUCCESS;
        }
    }
    return ERROR_NO_MORE_ITEMS;
}
