/* Stand-in for msi.dll (Windows Installer) on a machine without Windows: the installed products are
   the Uninstall entries marked WindowsInstaller = 1, native view first, then the 32-bit one. Their
   name and version are DisplayName and DisplayVersion; the entry's "Features" strings name its
   features ("Name", installed locally, or "Name:State" with an INSTALLSTATE number) and its
   "Patches" strings its patches ("{PATCH-CODE}|DisplayName|State|Uninstallable"). */
#include "monoreg.h"
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_LOCAL 3
#define UNINSTALL "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"

typedef struct {
    char product[256];
} msi_handle;

static int is_product(monoreg_key *entry)
{
    static monoreg_value value;
    return entry && monoreg_value_get(entry, "WindowsInstaller", &value) && value.type == REG_DWORD && value.data[0] == 1;
}

/* The Uninstall entry of an installed product, or NULL. */
static monoreg_key *product_entry(const char *product)
{
    char path[512];
    snprintf(path, sizeof path, UNINSTALL "\\%s", product);
    for (int wow32 = 0; wow32 < 2; wow32++) {
        monoreg_key *entry = monoreg_open(HKEY_LOCAL_MACHINE_VALUE, path, wow32);
        if (is_product(entry))
            return entry;
        monoreg_close((uintptr_t)entry);
    }
    return NULL;
}

/* Copies text into a caller's UTF-16 buffer of *length characters, as the Msi*W calls do. */
static int give(const char *text, uint16_t *buffer, int *length)
{
    static uint16_t wide[65536];
    int units = (int)utf8_to_utf16(text, wide, sizeof wide / 2);
    if (!buffer || *length <= units) {
        *length = units;
        return buffer ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    memcpy(buffer, wide, (size_t)(units + 1) * 2);
    *length = units;
    return ERROR_SUCCESS;
}

/* The index-th string of a multi-string value of the product's entry, or NULL. */
static const char *item(const uint16_t *product, const char *name, int index)
{
    static monoreg_value value;
    char code[256];
    monoreg_key *entry;
    size_t at = 0;
    int found;
    utf16_to_utf8(product, code, sizeof code);
    entry = product_entry(code);
    found = entry && monoreg_value_get(entry, name, &value) && value.type == REG_MULTI_SZ;
    monoreg_close((uintptr_t)entry);
    for (; found && at < value.len && value.data[at]; at += strlen(value.data + at) + 1)
        if (index-- == 0)
            return value.data + at;
    return NULL;
}

/* One "|"-separated field of a string, in a static buffer. */
static const char *field(const char *text, int index)
{
    static char out[1024];
    const char *end;
    while (index-- > 0 && text)
        text = (text = strchr(text, '|')) ? text + 1 : NULL;
    if (!text)
        return "";
    end = strchr(text, '|');
    snprintf(out, sizeof out, "%.*s", end ? (int)(end - text) : (int)strlen(text), text);
    return out;
}

int MsiEnumProducts(int index, char *product)
{
    char name[256];
    for (int wow32 = 0; wow32 < 2; wow32++) {
        monoreg_key *uninstall = monoreg_open(HKEY_LOCAL_MACHINE_VALUE, UNINSTALL, wow32);
        for (int i = 0; uninstall && monoreg_subkey(uninstall, i, name, sizeof name); i++) {
            monoreg_key *entry = monoreg_open((uintptr_t)uninstall, name, 0);
            int counts = is_product(entry) && index-- == 0;
            monoreg_close((uintptr_t)entry);
            if (counts) {
                monoreg_close((uintptr_t)uninstall);
                for (int c = 0; name[c] && c < 38; c++)
                    product[c] = (char)toupper((unsigned char)name[c]);
                product[strlen(name) < 38 ? strlen(name) : 38] = 0;
                return ERROR_SUCCESS;
            }
        }
        monoreg_close((uintptr_t)uninstall);
    }
    return ERROR_NO_MORE_ITEMS;
}

static int property_of(const char *product, const uint16_t *property, uint16_t *buffer, int *length)
{
    static monoreg_value value;
    char name[256];
    monoreg_key *entry = product_entry(product);
    int found;
    if (!entry)
        return ERROR_UNKNOWN_PRODUCT;
    utf16_to_utf8(property, name, sizeof name);
    if (strcmp(name, "ProductName") == 0)
        strcpy(name, "DisplayName");
    else if (strcmp(name, "ProductVersion") == 0 || strcmp(name, "VersionString") == 0)
        strcpy(name, "DisplayVersion");
    found = monoreg_value_get(entry, name, &value) && (value.type == REG_SZ || value.type == REG_EXPAND_SZ);
    monoreg_close((uintptr_t)entry);
    return found ? give(value.data, buffer, length) : ERROR_UNKNOWN_PROPERTY;
}

int MsiGetProductInfoW(const uint16_t *product, const uint16_t *property, uint16_t *buffer, int *length)
{
    char code[256];
    utf16_to_utf8(product, code, sizeof code);
    return property_of(code, property, buffer, length);
}

int MsiOpenProductW(const uint16_t *product, intptr_t *handle)
{
    msi_handle *opened;
    monoreg_key *entry;
    char code[256];
    utf16_to_utf8(product, code, sizeof code);
    if (!(entry = product_entry(code)))
        return ERROR_UNKNOWN_PRODUCT;
    monoreg_close((uintptr_t)entry);
    opened = malloc(sizeof(msi_handle));
    snprintf(opened->product, sizeof opened->product, "%s", code);
    *handle = (intptr_t)opened;
    return ERROR_SUCCESS;
}

int MsiGetProductPropertyW(intptr_t handle, const uint16_t *property, uint16_t *buffer, int *length)
{
    return property_of(((msi_handle *)handle)->product, property, buffer, length);
}

int MsiCloseHandle(intptr_t handle)
{
    free((void *)handle);
    return ERROR_SUCCESS;
}

int MsiSetInternalUI(unsigned level, intptr_t *window)
{
    static unsigned current = 1;
    unsigned previous = current;
    current = level;
    return (int)previous;
}

int MsiEnumFeaturesW(const uint16_t *product, int index, uint16_t *feature, uint16_t *parent)
{
    const char *entry = item(product, "Features", index);
    char name[64];
    int length = 39;
    if (!entry)
        return ERROR_NO_MORE_ITEMS;
    snprintf(name, sizeof name, "%.*s", (int)strcspn(entry, ":"), entry);
    if (parent)
        parent[0] = 0;
    return give(name, feature, &length);
}

int MsiQueryFeatureStateW(const uint16_t *product, const uint16_t *feature)
{
    char name[256];
    const char *entry;
    utf16_to_utf8(feature, name, sizeof name);
    for (int i = 0; (entry = item(product, "Features", i)); i++)
        if (strncmp(entry, name, strlen(name)) == 0 && (entry[strlen(name)] == 0 || entry[strlen(name)] == ':'))
            return entry[strlen(name)] == ':' ? atoi(entry + strlen(name) + 1) : INSTALLSTATE_LOCAL;
    return INSTALLSTATE_UNKNOWN;
}

int MsiEnumPatchesW(const uint16_t *product, int index, uint16_t *patch, uint16_t *transforms, int *transforms_length)
{
    const char *entry = item(product, "Patches", index);
    int length = 39;
    if (!entry)
        return ERROR_NO_MORE_ITEMS;
    give("", transforms, transforms_length);
    return give(field(entry, 0), patch, &length);
}

int MsiGetPatchInfoExW(const uint16_t *patch, const uint16_t *product, const uint16_t *user, int context, const uint16_t *property, uint16_t *buffer, int *length)
{
    static const char *names[] = { "DisplayName", "State", "Uninstallable" };
    char code[256], name[256];
    const char *entry;
    utf16_to_utf8(patch, code, sizeof code);
    utf16_to_utf8(property, name, sizeof name);
    for (int i = 0; (entry = item(product, "Patches", i)); i++) {
        if (strcasecmp(field(entry, 0), code) != 0)
            continue;
        for (int k = 0; k < 3; k++)
            if (strcmp(name, names[k]) == 0)
                return give(field(entry, k + 1), buffer, length);
        return ERROR_UNKNOWN_PROPERTY;
    }
    return ERROR_UNKNOWN_PRODUCT;
}
