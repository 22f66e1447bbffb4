/*
 * Stand-in for the registry functions of advapi32.dll that RegistryService imports, built as
 * libadvapi32.so for Mono's DllImport("advapi32.dll"). It reads Mono's own registry files:
 * LocalMachine and ClassesRoot under $MONO_REGISTRY_PATH, CurrentUser under $HOME/.mono/registry;
 * one folder a key, named in lower case, its values in values.xml as
 * <value name="N" type="T">text</value>. A value is given as that text.
 * Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define HKEY_CLASSES_ROOT ((int)0x80000000)
#define HKEY_CURRENT_USER ((int)0x80000001)
#define HKEY_LOCAL_MACHINE ((int)0x80000002)
#define MAX_KEYS 256
#define PATH_LENGTH 4096

/* The folders of the open keys; a handle, pointer-sized as Windows' HKEY, is its index plus one. */
static char *open_keys[MAX_KEYS];

int RegOpenKeyEx(int hive, const char *subKey, int options, int samDesired, intptr_t *key)
{
    char path[PATH_LENGTH];
    const char *store = hive == HKEY_CURRENT_USER ? getenv("HOME") : getenv("MONO_REGISTRY_PATH");
    const char *root = hive == HKEY_LOCAL_MACHINE ? "LocalMachine"
                     : hive == HKEY_CLASSES_ROOT ? "ClassesRoot"
                     : hive == HKEY_CURRENT_USER ? ".mono/registry/CurrentUser" : NULL;
    if (!store || !root)
        return ERROR_FILE_NOT_FOUND;
    int length = snprintf(path, sizeof path, "%s/%s/", store, root);
    for (const char *c = subKey; *c && length < PATH_LENGTH - 1; c++)
        path[length++] = *c == '\\' ? '/' : tolower((unsigned char)*c);
    path[length] = 0;
    struct stat info;
    if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode))
        return ERROR_FILE_NOT_FOUND;
    for (int i = 0; i < MAX_KEYS; i++)
    {
        if (!open_keys[i])
        {
            open_keys[i] = strdup(path);
            *key = i + 1;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_FILE_NOT_FOUND;
}

/* Copies the XML text from start to end into text, with its entities replaced. */
static void unescape(const char *start, const char *end, char *text)
{
    static const char *entities[][2] = { { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" }, { "&amp;", "&" } };
    while (start < end)
    {
        int matched = 0;
        for (int i = 0; i < 5 && !matched; i++)
        {
            size_t length = strlen(entities[i][0]);
            if (strncmp(start, entities[i][0], length) == 0)
            {
                *text++ = entities[i][1][0];
                start += length;
                matched = 1;
            }
        }
        if (!matched)
            *text++ = *start++;
    }
    *text = 0;
}

/* Windows' number for each of Mono's value types. */
static int value_type(const char *type)
{
    static const struct { const char *name; int number; } types[] = {
        { "string\"", 1 }, { "expand\"", 2 }, { "bytearray\"", 3 }, { "int\"", 4 }, { "string-array\"", 7 }, { "qword\"", 11 } };
    for (int i = 0; i < 6; i++)
        if (strncmp(type, types[i].name, strlen(types[i].name)) == 0)
            return types[i].number;
    return 0;
}

int RegQueryValueExA(intptr_t key, const char *valueName, int reserved, int *type, char *data, int *dataLength)
{
    if (key < 1 || key > MAX_KEYS || !open_keys[key - 1])
        return ERROR_INVALID_HANDLE;
    char path[PATH_LENGTH];
    snprintf(path, sizeof path, "%s/values.xml", open_keys[key - 1]);
    FILE *file = fopen(path, "r");
    if (!file)
        return ERROR_FILE_NOT_FOUND;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    char *content = calloc(size + 1, 1), *name = malloc(size + 1), *text = malloc(size + 1);
    rewind(file);
    fread(content, 1, size, file);
    fclose(file);
    int result = ERROR_FILE_NOT_FOUND;
    const char *tag = "<value name=\"";
    for (char *at = strstr(content, tag); at && result == ERROR_FILE_NOT_FOUND; at = strstr(at + 1, tag))
    {
        char *nameEnd = strchr(at + strlen(tag), '"');
        unescape(at + strlen(tag), nameEnd, name);
        if (strcasecmp(name, valueName ? valueName : "") != 0)
            continue;
        char *typeStart = strstr(nameEnd, "type=\"") + strlen("type=\"");
        char *textStart = strchr(typeStart, '>') + 1;
        unescape(textStart, textStart[-2] == '/' ? textStart : strstr(textStart, "</value>"), text);
        int needed = (int)strlen(text) + 1;
        *type = value_type(typeStart);
        result = needed > *dataLength ? ERROR_MORE_DATA : ERROR_SUCCESS;
        if (result == ERROR_SUCCESS)
            memcpy(data, text, needed);
        *dataLength = needed;
    }
    free(content);
    free(name);
    free(text);
    return result;
}

int RegCloseKey(intptr_t key)
{
    if (key < 1 || key > MAX_KEYS || !open_keys[key - 1])
        return ERROR_INVALID_HANDLE;
    free(open_keys[key - 1]);
    open_keys[key - 1] = NULL;
    return ERROR_SUCCESS;
}
