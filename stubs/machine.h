/* Stand-in support, not part of ProctorReady: the simulated PC is a folder named by the
   environment variable STUBS_MACHINE, holding small text files, one record a line, fields split
   by '|', '#' lines comments. Every stand-in reads the folder on each call and writes its
   changes back, so the next call, and the next run, sees them. */
#ifndef MACHINE_H
#define MACHINE_H

#include <stddef.h>
#include <stdint.h>

#define MAX_ROWS 64
#define MAX_FIELDS 24
#define FIELD_LEN 256

typedef struct
{
    int count;
    int width[MAX_ROWS];
    char cell[MAX_ROWS][MAX_FIELDS][FIELD_LEN];
} table;

/* The rows of a file in the machine folder, malloc'd; NULL when the file is missing. */
table *table_read(const char *file);
/* Writes the rows back under the file's own comment lines. */
int table_write(const char *file, const table *t);
/* "yes", "on" and "1" are true. */
int yes(const char *s);
/* UTF-8 to UTF-16 into a fixed buffer, always terminated, as Windows fills its WCHAR arrays. */
void to_utf16(uint16_t *dst, size_t cap, const char *src);
/* The same into a malloc'd string, which Mono frees with free. */
uint16_t *utf16_dup(const char *src);
/* UTF-16 back to UTF-8. */
void from_utf16(char *dst, size_t cap, const uint16_t *src);

/* COM, for the audio and Media Foundation stand-ins. */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
extern const GUID IID_IUnknown;
int same_guid(const GUID *a, const GUID *b);

#endif
