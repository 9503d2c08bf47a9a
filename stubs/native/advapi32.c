/* Stand-in for advapi32.dll on a machine without Windows: the sign-in calls check this machine's
   account database, and the token is the account's uid, which Mono's WindowsIdentity takes as that
   account; the registry calls read Mono's registry store (monoreg.h). */
#include "monoreg.h"
#include <crypt.h>
#include <errno.h>
#include <pwd.h>
#include <shadow.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_LOGON_FAILURE 1326
#define KEY_WOW64_32KEY 0x200

/* LogonUser (no CharSet: Mono passes UTF-8): a local account ("", "." or this host as the domain)
   whose password matches its shadow entry. */
int LogonUser(const char *user, const char *domain, const char *password, int logon_type, int provider, intptr_t *token)
{
    char host[256] = "";
    struct passwd *account;
    struct spwd *shadow;
    const char *hash, *check;
    gethostname(host, sizeof host - 1);
    if (domain && *domain && strcmp(domain, ".") != 0 && strcasecmp(domain, host) != 0) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    account = user ? getpwnam(user) : NULL;
    if (!account || !password) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    shadow = getspnam(user);
    hash = shadow ? shadow->sp_pwdp : account->pw_passwd;
    check = crypt(password, hash);
    if (!check || !*hash || strcmp(check, hash) != 0) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = (intptr_t)account->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *duplicate)
{
    *duplicate = token;
    return 1;
}

int DuplicateTokenEx(intptr_t token, uint32_t access, void *attributes, int level, int type, intptr_t *duplicate)
{
    *duplicate = token;
    return 1;
}

int RegOpenKeyExW(uintptr_t root, const uint16_t *subkey, uint32_t options, int32_t sam, uintptr_t *result)
{
    char path[2048];
    monoreg_key *key;
    utf16_to_utf8(subkey, path, sizeof path);
    key = monoreg_open(root, path, (sam & KEY_WOW64_32KEY) != 0);
    *result = (uintptr_t)key;
    return key ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
}

int RegCloseKey(uintptr_t key)
{
    monoreg_close(key);
    return ERROR_SUCCESS;
}

int RegQueryValueExW(uintptr_t key, const uint16_t *name, void *reserved, uint32_t *type, uint8_t *data, uint32_t *size)
{
    static monoreg_value value;
    static uint16_t wide[sizeof value.data];
    char utf8[1024];
    const uint8_t *bytes = (const uint8_t *)value.data;
    size_t needed = 0;
    utf16_to_utf8(name, utf8, sizeof utf8);
    if (!monoreg_value_get((monoreg_key *)key, utf8, &value))
        return ERROR_FILE_NOT_FOUND;
    if (value.type == REG_SZ || value.type == REG_EXPAND_SZ || value.type == REG_MULTI_SZ) {
        size_t units = 0;
        for (size_t i = 0; i < value.len; i += strlen(value.data + i) + 1) {
            units += utf8_to_utf16(value.data + i, wide + units, sizeof wide / 2 - units) + 1;
            if (value.type != REG_MULTI_SZ)
                break;
        }
        needed = units * 2;
        bytes = (const uint8_t *)wide;
    } else {
        needed = value.len;
    }
    if (type)
        *type = (uint32_t)value.type;
    if (data && *size < needed) {
        *size = (uint32_t)needed;
        return ERROR_MORE_DATA;
    }
    if (data)
        memcpy(data, bytes, needed);
    *size = (uint32_t)needed;
    return ERROR_SUCCESS;
}

int RegEnumKeyW(uintptr_t key, int index, uint16_t *name, int length)
{
    char utf8[1024];
    if (!monoreg_subkey((monoreg_key *)key, index, utf8, sizeof utf8))
        return ERROR_NO_MORE_ITEMS;
    if ((int)strlen(utf8) >= length)
        return ERROR_MORE_DATA;
    utf8_to_utf16(utf8, name, (size_t)length);
    return ERROR_SUCCESS;
}

/* RegEnumKeyEx (no CharSet: the name buffer is UTF-8); *length is the buffer's size in characters. */
int RegEnumKeyEx(uintptr_t key, uint32_t index, char *name, uint32_t *length, void *reserved, void *class_name, void *class_length, int64_t *last_write)
{
    char found[1024];
    if (!monoreg_subkey((monoreg_key *)key, (int)index, found, sizeof found))
        return ERROR_NO_MORE_ITEMS;
    if (strlen(found) >= *length) {
        *length = (uint32_t)strlen(found) + 1;
        return ERROR_MORE_DATA;
    }
    strcpy(name, found);
    *length = (uint32_t)strlen(found);
    if (last_write)
        *last_write = 0;
    return ERROR_SUCCESS;
}
