/*
 * Stand-in for KERNEL32.DLL on non-Windows machines (Mono maps KERNEL32.DLL here through
 * CommonTools40.dll.config). It holds only GetPrivateProfileStringW, the one entry that
 * CommonTools40.CTIniFile calls, and does the real lookup in the ini file:
 * sections and keys found whatever their case, the value or the default copied into the
 * buffer (at most nSize - 1 characters and a terminating 0), the copied length returned.
 * A '\' in the file name is taken as a path separator, as Windows does.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;

/* UTF-16 to UTF-8 (characters of the Basic Multilingual Plane); the caller frees the result. */
static char *to_utf8(const wchar16 *s)
{
    size_t n = 0, i = 0;
    char *out;
    if (s == NULL)
        return NULL;
    while (s[n] != 0)
        n++;
    out = malloc(n * 3 + 1);
    for (; *s != 0; s++) {
        if (*s < 0x80) {
            out[i++] = (char)*s;
        } else if (*s < 0x800) {
            out[i++] = (char)(0xC0 | (*s >> 6));
            out[i++] = (char)(0x80 | (*s & 0x3F));
        } else {
            out[i++] = (char)(0xE0 | (*s >> 12));
            out[i++] = (char)(0x80 | ((*s >> 6) & 0x3F));
            out[i++] = (char)(0x80 | (*s & 0x3F));
        }
    }
    out[i] = 0;
    return out;
}

/* Copies UTF-8 text into the caller's UTF-16 buffer as GetPrivateProfileString does. */
static int copy_out(const char *s, wchar16 *buffer, int size)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    if (buffer == NULL || size <= 0)
        return 0;
    while (*p != 0 && n < size - 1) {
        wchar16 c = *p++;
        if (c >= 0xE0 && p[0] != 0 && p[1] != 0) {
            c = (wchar16)(((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F));
            p += 2;
        } else if (c >= 0xC0 && p[0] != 0) {
            c = (wchar16)(((c & 0x1F) << 6) | (p[0] & 0x3F));
            p += 1;
        }
        buffer[n++] = c;
    }
    buffer[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *end;
    while (*s == ' ' || *s == '\t')
        s++;
    end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n'))
        *--end = 0;
    return s;
}

/* Looks the key up; returns a copy of its value, or NULL when the file, section or key is missing. */
static char *lookup(const char *fileName, const char *section, const char *key)
{
    char line[4096];
    char *value = NULL;
    int inSection = 0;
    FILE *file = fopen(fileName, "r");
    if (file == NULL)
        return NULL;
    while (value == NULL && fgets(line, sizeof line, file) != NULL) {
        char *text = trim(line);
        char *mark;
        if (strncmp(text, "\xEF\xBB\xBF", 3) == 0)
            text = trim(text + 3);
        if (*text == '[') {
            mark = strchr(text, ']');
            if (mark != NULL)
                *mark = 0;
            inSection = strcasecmp(trim(text + 1), section) == 0;
        } else if (inSection && *text != ';' && (mark = strchr(text, '=')) != NULL) {
            *mark = 0;
            if (strcasecmp(trim(text), key) == 0)
                value = strdup(trim(mark + 1));
        }
    }
    fclose(file);
    return value;
}

int GetPrivateProfileStringW(const wchar16 *lpSection, const wchar16 *lpKeyName, const wchar16 *lpDefault,
                             wchar16 *lpReturnString, int nSize, const wchar16 *lpFileName)
{
    char *fileName = to_utf8(lpFileName);
    char *section = to_utf8(lpSection);
    char *key = to_utf8(lpKeyName);
    char *value = NULL;
    char *p;
    int length;

    if (fileName != NULL && section != NULL && key != NULL) {
        for (p = fileName; *p != 0; p++)
            if (*p == '\\')
                *p = '/';
        value = lookup(fileName, section, key);
    }
    if (value == NULL) {
        char *def = to_utf8(lpDefault);
        value = strdup(def != NULL ? trim(def) : "");
        free(def);
    }
    length = copy_out(value, lpReturnString, nSize);
    free(value);
    free(key);
    free(section);
    free(fileName);
    return length;
}
