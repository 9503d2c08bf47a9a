/* Stand-in for the Windows registry behind the native calls: see monoreg.h. */
#include "monoreg.h"
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

static const char *store(void)
{
    const char *path = getenv("MONO_REGISTRY_PATH");
    return path ? path : "/etc/mono/registry";
}

monoreg_key *monoreg_open(uintptr_t root, const char *subkey, int wow32)
{
    monoreg_key *key = malloc(sizeof(monoreg_key));
    char path[4096];
    size_t i;
    struct stat st;
    if ((uint32_t)root == HKEY_LOCAL_MACHINE_VALUE) {
        snprintf(key->dir, sizeof key->dir, "%s/LocalMachine", store());
        if (wow32 && strncasecmp(subkey, "SOFTWARE\\", 9) == 0) {
            snprintf(path, sizeof path, "SOFTWARE\\Wow6432Node\\%s", subkey + 9);
            subkey = path;
        }
    } else {
        snprintf(key->dir, sizeof key->dir, "%s", ((monoreg_key *)root)->dir);
    }
    i = strlen(key->dir);
    if (subkey && *subkey && i + 1 < sizeof key->dir)
        key->dir[i++] = '/';
    for (; subkey && *subkey && i + 1 < sizeof key->dir; subkey++) {
        if (*subkey == '\\' && key->dir[i - 1] == '/')
            continue;
        key->dir[i++] = *subkey == '\\' ? '/' : (char)tolower((unsigned char)*subkey);
    }
    while (i > 0 && key->dir[i - 1] == '/')
        i--;
    key->dir[i] = 0;
    if (stat(key->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(key);
        return NULL;
    }
    return key;
}

void monoreg_close(uintptr_t key)
{
    if ((uint32_t)key != HKEY_LOCAL_MACHINE_VALUE && key)
        free((void *)key);
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcasecmp((*a)->d_name, (*b)->d_name);
}

static int is_subkey(const struct dirent *entry)
{
    return entry->d_type == DT_DIR && entry->d_name[0] != '.';
}

int monoreg_subkey(monoreg_key *key, int index, char *name, size_t size)
{
    struct dirent **list;
    int found = 0, n = scandir(key->dir, &list, is_subkey, by_name);
    for (int i = 0; i < n; i++) {
        if (i == index) {
            snprintf(name, size, "%s", list[i]->d_name);
            found = 1;
        }
        free(list[i]);
    }
    if (n >= 0)
        free(list);
    return found;
}

/* Decodes the XML text between start and end into out, returning its length. */
static size_t unescape(const char *start, const char *end, char *out, size_t size)
{
    static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
    static const char chars[] = "&<>\"'";
    size_t n = 0;
    while (start < end && n + 1 < size) {
        int k = -1;
        for (int j = 0; j < 5 && *start == '&'; j++)
            if (strncmp(start, names[j], strlen(names[j])) == 0)
                k = j;
        if (k >= 0) {
            out[n++] = chars[k];
            start += strlen(names[k]);
        } else {
            out[n++] = *start++;
        }
    }
    out[n] = 0;
    return n;
}

static size_t base64(const char *in, const char *end, char *out, size_t size)
{
    static const char table[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    unsigned bits = 0;
    int count = 0;
    size_t n = 0;
    for (; in < end && n < size; in++) {
        const char *p = strchr(table, *in);
        if (!p || !*in)
            continue;
        bits = (bits << 6) | (unsigned)(p - table);
        if ((count += 6) >= 8) {
            count -= 8;
            out[n++] = (char)((bits >> count) & 0xFF);
        }
    }
    return n;
}

int monoreg_value_get(monoreg_key *key, const char *name, monoreg_value *value)
{
    char path[4200], *xml, attr[1024];
    const char *p;
    long size;
    FILE *f;
    snprintf(path, sizeof path, "%s/values.xml", key->dir);
    if (!(f = fopen(path, "rb")))
        return 0;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    xml = malloc((size_t)size + 1);
    xml[fread(xml, 1, (size_t)size, f)] = 0;
    fclose(f);
    for (p = strstr(xml, "<value"); p; p = strstr(p + 1, "<value")) {
        const char *n = strstr(p, "name=\""), *t = strstr(p, "type=\""), *body, *close;
        if (!n || !t)
            break;
        unescape(n + 6, strchr(n + 6, '"'), attr, sizeof attr);
        if (strcasecmp(attr, name ? name : "") != 0)
            continue;
        body = strchr(t, '>');
        close = strstr(body, "</value>");
        if (!body || !close)
            break;
        body++;
        value->len = 0;
        if (strncmp(t + 6, "string-array", 12) == 0) {
            value->type = REG_MULTI_SZ;
            for (const char *s = strstr(body, "<string>"); s && s < close; s = strstr(s + 1, "<string>")) {
                value->len += unescape(s + 8, strstr(s, "</string>"), value->data + value->len, sizeof value->data - value->len - 2) + 1;
            }
            value->data[value->len++] = 0;
        } else if (strncmp(t + 6, "int", 3) == 0 || strncmp(t + 6, "qword", 5) == 0) {
            long long number = strtoll(body, NULL, 10);
            value->type = t[6] == 'i' ? REG_DWORD : REG_QWORD;
            value->len = value->type == REG_DWORD ? 4 : 8;
            memcpy(value->data, &number, value->len);
        } else if (strncmp(t + 6, "bytearray", 9) == 0) {
            value->type = REG_BINARY;
            value->len = base64(body, close, value->data, sizeof value->data);
        } else {
            value->type = strncmp(t + 6, "expand", 6) == 0 ? REG_EXPAND_SZ : REG_SZ;
            value->len = unescape(body, close, value->data, sizeof value->data) + 1;
        }
        free(xml);
        return 1;
    }
    free(xml);
    return 0;
}

size_t utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return n;
}

/* Converts one NUL-terminated string, writing at most count units with the NUL; returns the units written without it. */
size_t utf8_to_utf16(const char *in, uint16_t *out, size_t count)
{
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    while (*s && n + 2 < count) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? (0x3F >> extra) : 0x7F;
        while (extra-- && *s)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}
