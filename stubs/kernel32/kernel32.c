/* Stand-in for the INI-file calls of Windows' kernel32.dll (GetPrivateProfileString,
 * GetPrivateProfileInt, WritePrivateProfileString), which the code calls through P/Invoke.
 * Built as libkernel32.so (and libKernel32.so) beside the assemblies, where Mono looks for
 * "kernel32.dll". Sections and keys match without case; backslashes in paths become slashes. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE 4096

static void unix_path(const char *in, char *out, size_t n)
{
    size_t i;
    for (i = 0; in[i] && i + 1 < n; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
}

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Finds key in section; copies its value into out and returns 1, or returns 0. */
static int find_value(const char *file, const char *section, const char *key, char *out, size_t n)
{
    char path[LINE], line[LINE];
    int in_section = 0, found = 0;
    FILE *f;
    unix_path(file, path, sizeof path);
    if (!(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end) *end = 0;
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && *s != ';' && (eq = strchr(s, '='))) {
            *eq = 0;
            if (strcasecmp(trim(s), key) == 0) {
                snprintf(out, n, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *dflt,
                                     char *buf, unsigned int size, const char *file)
{
    char value[LINE];
    if (!buf || size == 0) return 0;
    if (!section || !key || !file || !find_value(file, section, key, value, sizeof value))
        snprintf(value, sizeof value, "%s", dflt ? dflt : "");
    snprintf(buf, size, "%s", value);
    return (unsigned int)strlen(buf);
}

int GetPrivateProfileInt(const char *section, const char *key, int dflt, const char *file)
{
    char value[LINE];
    if (!section || !key || !file || !find_value(file, section, key, value, sizeof value)) return dflt;
    return atoi(value);
}

/* Sets key=val in section (adding either when missing); a null val removes the key. */
int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char path[LINE], tmp[LINE + 8], line[LINE], copy[LINE];
    int in_section = 0, section_seen = 0, done = 0;
    FILE *in, *out;
    if (!section || !key || !file) return 0;
    unix_path(file, path, sizeof path);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    if (!(out = fopen(tmp, "w"))) return 0;
    in = fopen(path, "r");
    while (in && fgets(line, sizeof line, in)) {
        char *s, *eq;
        snprintf(copy, sizeof copy, "%s", line);
        s = trim(copy);
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (in_section && !done && val) { fprintf(out, "%s=%s\n", key, val); done = 1; }
            if (end) *end = 0;
            in_section = strcasecmp(trim(s + 1), section) == 0;
            section_seen |= in_section;
        } else if (in_section && !done && (eq = strchr(s, '='))) {
            *eq = 0;
            if (strcasecmp(trim(s), key) == 0) {
                if (val) fprintf(out, "%s=%s\n", key, val);
                done = 1;
                continue;
            }
        }
        fputs(line, out);
        if (line[strlen(line) - 1] != '\n') fputc('\n', out);
    }
    if (!done && val) {
        if (!section_seen) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, val);
    }
    if (in) fclose(in);
    fclose(out);
    return rename(tmp, path) == 0;
}
