/* Stand-in support, not part of ProctorReady: reading and writing the simulated PC's files, and
   the little of COM that two stand-ins share.
   See machine.h. */
#include "machine.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void path_of(char *out, size_t cap, const char *file)
{
    const char *dir = getenv("STUBS_MACHINE");
    snprintf(out, cap, "%s/%s", dir ? dir : ".", file);
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t') s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

table *table_read(const char *file)
{
    char path[4096], line[4096];
    FILE *f;
    table *t;
    path_of(path, sizeof path, file);
    if (!(f = fopen(path, "r"))) return NULL;
    t = calloc(1, sizeof *t);
    while (fgets(line, sizeof line, f) && t->count < MAX_ROWS)
    {
        char *s = trim(line), *field;
        int n = 0;
        if (*s == 0 || *s == '#') continue;
        while ((field = strsep(&s, "|")) && n < MAX_FIELDS)
            snprintf(t->cell[t->count][n++], FIELD_LEN, "%s", trim(field));
        t->width[t->count++] = n;
    }
    fclose(f);
    return t;
}

int table_write(const char *file, const table *t)
{
    char path[4096], line[4096], *head = NULL;
    size_t len = 0;
    FILE *f;
    int r, c;
    path_of(path, sizeof path, file);
    if ((f = fopen(path, "r")))
    {
        FILE *h = open_memstream(&head, &len);
        while (fgets(line, sizeof line, f))
            if (line[0] == '#') fputs(line, h);
        fclose(h);
        fclose(f);
    }
    if (!(f = fopen(path, "w"))) { free(head); return -1; }
    if (head) fputs(head, f);
    free(head);
    for (r = 0; r < t->count; r++)
        for (c = 0; c < t->width[r]; c++)
            fprintf(f, "%s%s", t->cell[r][c], c + 1 < t->width[r] ? " | " : "\n");
    return fclose(f);
}

int yes(const char *s)
{
    return !strcmp(s, "yes") || !strcmp(s, "on") || !strcmp(s, "1");
}

void to_utf16(uint16_t *dst, size_t cap, const char *src)
{
    const unsigned char *s = (const unsigned char *)src;
    size_t n = 0;
    while (*s && n + 1 < cap)
    {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s++; }
        dst[n++] = (uint16_t)c;
    }
    dst[n] = 0;
}

uint16_t *utf16_dup(const char *src)
{
    size_t cap = strlen(src) + 1;
    uint16_t *d = malloc(cap * sizeof *d);
    to_utf16(d, cap, src);
    return d;
}

void from_utf16(char *dst, size_t cap, const uint16_t *src)
{
    size_t n = 0;
    for (; *src && n + 4 < cap; src++)
    {
        unsigned c = *src;
        if (c < 0x80) dst[n++] = (char)c;
        else if (c < 0x800) { dst[n++] = (char)(0xC0 | (c >> 6)); dst[n++] = (char)(0x80 | (c & 0x3F)); }
        else { dst[n++] = (char)(0xE0 | (c >> 12)); dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); dst[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    dst[n] = 0;
}

const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

int same_guid(const GUID *a, const GUID *b)
{
    return !memcmp(a, b, sizeof *a);
}
