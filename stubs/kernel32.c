/* Stand-in for Windows' kernel32 on Linux: only GetPrivateProfileString, the one call Quadaren's
   IniFileManager makes. It reads a UTF-8 INI file as Windows reads one: section and key names
   case-insensitive, the value trimmed, the default when the file, section or key is missing, at most
   size-1 characters copied and terminated, the count returned. Strings arrive as UTF-16 (char16_t).
   The build compiles it into libkernel32.so beside Quadaren.dll. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <uchar.h>

static void to_utf8(const char16_t *s, char *out, size_t max)
{
    size_t n = 0;
    for (; s && *s && n + 4 < max; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Copies UTF-8 text into ret as UTF-16, at most size-1 units, terminated; returns the count. */
static int from_utf8(const unsigned char *s, char16_t *ret, int size)
{
    int n = 0;
    if (size <= 0) return 0;
    while (*s) {
        unsigned c = *s++, more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            ret[n++] = 0xD800 + ((c - 0x10000) >> 10);
            ret[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (n + 1 > size - 1) break;
            ret[n++] = c;
        }
    }
    ret[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s)) s++;
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

int GetPrivateProfileString(const char16_t *section, const char16_t *key, const char16_t *def,
                            char16_t *ret, int size, const char16_t *path)
{
    char file[4096], sec[1024], k[1024], line[4096], value[4096];
    int in_section = 0, found = 0;
    to_utf8(path, file, sizeof file);
    to_utf8(section, sec, sizeof sec);
    to_utf8(key, k, sizeof k);
    to_utf8(def, value, sizeof value);
    FILE *f = fopen(file, "r");
    while (f && !found && fgets(line, sizeof line, f)) {
        char *l = line;
        if (!strncmp(l, "\xEF\xBB\xBF", 3)) l += 3;
        l = trim(l);
        char *eq = strchr(l, '=');
        if (*l == '[') {
            char *close = strchr(l, ']');
            if (close) *close = 0;
            in_section = !strcasecmp(trim(l + 1), sec);
        } else if (in_section && eq) {
            *eq = 0;
            if (!strcasecmp(trim(l), k)) {
                snprintf(value, sizeof value, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    if (f) fclose(f);
    return from_utf8((const unsigned char *)value, ret, size);
}
