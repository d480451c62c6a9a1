/* Stand-in for the kernel32 calls that Rp1210.cs and J2534.cs import, so LanraTec runs under Mono
 * on Linux: LoadLibrary, GetProcAddress and FreeLibrary over dlopen, dlsym and dlclose, and
 * GetPrivateProfileString reading an INI file. stubs/build.sh builds it as libkernel32.so, with
 * its own folder as run path, so that a driver named without a folder (NULN2R32.dll) is found
 * beside it. */
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW | RTLD_LOCAL); }

void *GetProcAddress(void *lib, const char *name) { return lib ? dlsym(lib, name) : NULL; }

int32_t FreeLibrary(void *lib) { return lib && dlclose(lib) == 0; }

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Copies the value of key in [section] of file into ret, or def when the file, the section or the
 * key is missing; names compare without case. Returns the number of characters copied, at most
 * size - 1. */
int32_t GetPrivateProfileString(const char *section, const char *key, const char *def,
                                char *ret, int32_t size, const char *file)
{
    char line[4096], found[4096];
    char cur[512] = "";
    const char *val = def ? def : "";
    FILE *f = fopen(file, "r");
    int n;
    while (f && fgets(line, sizeof line, f)) {
        char *l = trim(line), *eq;
        if (*l == ';' || *l == 0) continue;
        if (*l == '[') {
            char *end = strchr(l, ']');
            if (end) *end = 0;
            snprintf(cur, sizeof cur, "%s", trim(l + 1));
            continue;
        }
        eq = strchr(l, '=');
        if (!eq || strcasecmp(cur, section) != 0) continue;
        *eq = 0;
        if (strcasecmp(trim(l), key) == 0) {
            snprintf(found, sizeof found, "%s", trim(eq + 1));
            val = found;
            break;
        }
    }
    if (f) fclose(f);
    if (size <= 0) return 0;
    n = (int)strlen(val);
    if (n > size - 1) n = size - 1;
    memcpy(ret, val, n);
    ret[n] = 0;
    return n;
}
