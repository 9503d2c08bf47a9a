/* Stand-in for the Windows registry behind the native calls: reads Mono's registry store, the
   files that Microsoft.Win32.Registry uses under Mono ($MONO_REGISTRY_PATH, else
   /etc/mono/registry; a key is the folder LocalMachine/<path in lower case> holding values.xml),
   so that native and managed reads see one registry. */
#include <stddef.h>
#include <stdint.h>

#define HKEY_LOCAL_MACHINE_VALUE 0x80000002u
#define REG_SZ 1
#define REG_EXPAND_SZ 2
#define REG_BINARY 3
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define REG_QWORD 11

typedef struct {
    char dir[4096];
} monoreg_key;

typedef struct {
    int type;
    size_t len;        /* bytes of data: UTF-8 text (MULTI_SZ: each string and the list end in \0), or raw */
    char data[65536];
} monoreg_value;

/* Opens a key under a root handle (HKEY_LOCAL_MACHINE or an opened key); wow32 reads the 32-bit view
   of SOFTWARE (SOFTWARE\Wow6432Node). NULL when the key does not exist. */
monoreg_key *monoreg_open(uintptr_t root, const char *subkey, int wow32);
void monoreg_close(uintptr_t key);
/* The index-th subkey name in alphabetical order; 0 when there is none. */
int monoreg_subkey(monoreg_key *key, int index, char *name, size_t size);
/* A value by name (case-insensitive); 0 when missing. */
int monoreg_value_get(monoreg_key *key, const char *name, monoreg_value *value);

size_t utf16_to_utf8(const uint16_t *in, char *out, size_t size);
size_t utf8_to_utf16(const char *in, uint16_t *out, size_t count);
