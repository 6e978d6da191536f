/* Stand-in for the Windows display host, not part of ProctorReady: user32's Connecting and
   Configuring Displays API and monitor enumeration, and dxva2's DDC/CI calls, answered from
   displays.txt in the machine folder (see machine.h). Built as libuser32.so and libdxva2.so,
   which is how Mono finds user32.dll and dxva2.dll. */
#include "machine.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define QDC_ALL_PATHS 1
#define QDC_ONLY_ACTIVE_PATHS 2
#define PATH_ACTIVE 1
#define MODE_IDX_INVALID 0xFFFFFFFFu
#define SDC_USE_SUPPLIED_DISPLAY_CONFIG 0x20
#define SOURCES_PER_ADAPTER 4

/* The columns of displays.txt. */
enum { LUID_LOW, LUID_HIGH, VENDOR, TARGET, PATH, NAME, EDID_MFG, EDID_PROD, TECH, CONNECTED, ON,
       SOURCE, X, Y, WIDTH, HEIGHT, REFRESH, ROTATION, DDC, STANDBY, COLUMNS };

typedef struct { uint32_t low; int32_t high; } LUID;
typedef struct { uint32_t num, den; } RATIONAL;
typedef struct
{
    struct { LUID adapter; uint32_t id, mode_idx, status; } source;
    struct { LUID adapter; uint32_t id, mode_idx, tech, rotation, scaling; RATIONAL refresh;
             uint32_t scan_line; int32_t available; uint32_t status; } target;
    uint32_t flags;
} PATH_INFO;
typedef struct
{
    uint32_t type, id;
    LUID adapter;
    union
    {
        struct { uint64_t pixel_rate; RATIONAL h_sync, v_sync; uint32_t active_cx, active_cy,
                 total_cx, total_cy, standard, scan_line; } target;
        struct { uint32_t width, height, format; int32_t x, y; } source;
    } u;
} MODE_INFO;
typedef struct { uint32_t type, size; LUID adapter; uint32_t id; } HEADER;
typedef struct { HEADER h; uint32_t flags, tech; uint16_t edid_mfg, edid_prod; uint32_t connector;
                 uint16_t name[64], path[128]; } TARGET_NAME;
typedef struct { HEADER h; uint16_t gdi[32]; } SOURCE_NAME;
typedef struct { HEADER h; uint16_t path[128]; } ADAPTER_NAME;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; uint16_t device[32]; } MONITORINFOEXW;
typedef struct { void *handle; uint16_t description[128]; } PHYSICAL_MONITOR;
typedef int (*MONITORENUMPROC)(void *, void *, RECT *, intptr_t);

/* In audio.c: HDMI sound comes and goes with its screen. */
void audio_follow_screens(void);

_Static_assert(sizeof(PATH_INFO) == 72, "DISPLAYCONFIG_PATH_INFO");
_Static_assert(sizeof(MODE_INFO) == 64, "DISPLAYCONFIG_MODE_INFO");
_Static_assert(sizeof(TARGET_NAME) == 420, "DISPLAYCONFIG_TARGET_DEVICE_NAME");

static long num(const char *s) { return strtol(s, NULL, 10); }

static LUID luid_of(const table *t, int r)
{
    LUID l = { (uint32_t)strtoul(t->cell[r][LUID_LOW], NULL, 10), (int32_t)num(t->cell[r][LUID_HIGH]) };
    return l;
}

/* Adapters are numbered in the order the file first names them. */
static int same(LUID a, LUID b) { return a.low == b.low && a.high == b.high; }

static int adapter_index(const table *t, LUID l)
{
    int r, q, n = 0;
    for (r = 0; r < t->count; r++)
    {
        for (q = 0; q < r && !same(luid_of(t, q), luid_of(t, r)); q++) {}
        if (q < r) continue;
        if (same(luid_of(t, r), l)) return n;
        n++;
    }
    return -1;
}

static int find_target(const table *t, LUID l, uint32_t id)
{
    int r;
    for (r = 0; r < t->count; r++)
    {
        if (same(luid_of(t, r), l) && (uint32_t)num(t->cell[r][TARGET]) == id) return r;
    }
    return -1;
}

static table *load(void)
{
    table *t = table_read("displays.txt");
    int r;
    if (t)
        for (r = 0; r < t->count; r++)
            if (t->width[r] < COLUMNS) { free(t); return NULL; }
    return t;
}

static int on(const table *t, int r) { return yes(t->cell[r][ON]); }

/* A screen's place on the desktop. */
static RECT rect_of(const table *t, int r)
{
    RECT x;
    x.left = (int32_t)num(t->cell[r][X]);
    x.top = (int32_t)num(t->cell[r][Y]);
    x.right = x.left + (int32_t)num(t->cell[r][WIDTH]);
    x.bottom = x.top + (int32_t)num(t->cell[r][HEIGHT]);
    return x;
}

/* A source's GDI name, \\.\DISPLAYn, numbered across the adapters. */
static void gdi_name(uint16_t *out, int adapter, int source)
{
    char text[32];
    snprintf(text, sizeof text, "\\\\.\\DISPLAY%d", adapter * SOURCES_PER_ADAPTER + source + 1);
    to_utf16(out, 32, text);
}

static int count_paths(const table *t, uint32_t flags, uint32_t *paths, uint32_t *modes)
{
    int r;
    *paths = *modes = 0;
    if (flags != QDC_ALL_PATHS && flags != QDC_ONLY_ACTIVE_PATHS) return ERROR_INVALID_PARAMETER;
    for (r = 0; r < t->count; r++)
        if (on(t, r)) { (*paths)++; *modes += 2; }
        else if (flags == QDC_ALL_PATHS) *paths += SOURCES_PER_ADAPTER;
    return 0;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes)
{
    table *t = load();
    int rc;
    if (!t) return ERROR_INVALID_PARAMETER;
    rc = count_paths(t, flags, paths, modes);
    free(t);
    return rc;
}

static void fill_target(const table *t, int r, PATH_INFO *p)
{
    p->target.adapter = luid_of(t, r);
    p->target.id = (uint32_t)num(t->cell[r][TARGET]);
    p->target.tech = (uint32_t)strtoul(t->cell[r][TECH], NULL, 10);
    p->target.available = yes(t->cell[r][CONNECTED]);
}

int QueryDisplayConfig(uint32_t flags, uint32_t *path_count, PATH_INFO *paths, uint32_t *mode_count,
                       MODE_INFO *modes, void *topology)
{
    table *t = load();
    uint32_t np, nm, p = 0, m = 0;
    int r, s, rc;
    (void)topology;
    if (!t) return ERROR_INVALID_PARAMETER;
    if ((rc = count_paths(t, flags, &np, &nm)) || np > *path_count || nm > *mode_count)
    {
        free(t);
        return rc ? rc : ERROR_INSUFFICIENT_BUFFER;
    }
    memset(paths, 0, np * sizeof *paths);
    memset(modes, 0, nm * sizeof *modes);
    /* The active paths first, each with its source mode and its target mode. */
    for (r = 0; r < t->count; r++)
    {
        PATH_INFO *q;
        MODE_INFO *sm, *tm;
        if (!on(t, r)) continue;
        q = &paths[p++];
        fill_target(t, r, q);
        q->source.adapter = q->target.adapter;
        q->source.id = (uint32_t)num(t->cell[r][SOURCE]);
        q->source.mode_idx = m;
        q->target.mode_idx = m + 1;
        q->target.rotation = (uint32_t)num(t->cell[r][ROTATION]);
        q->target.scaling = 1;
        sscanf(t->cell[r][REFRESH], "%u/%u", &q->target.refresh.num, &q->target.refresh.den);
        q->target.scan_line = 1;
        q->flags = PATH_ACTIVE;
        sm = &modes[m++];
        sm->type = 1;
        sm->id = q->source.id;
        sm->adapter = q->source.adapter;
        sm->u.source.width = (uint32_t)num(t->cell[r][WIDTH]);
        sm->u.source.height = (uint32_t)num(t->cell[r][HEIGHT]);
        sm->u.source.format = 4;
        sm->u.source.x = (int32_t)num(t->cell[r][X]);
        sm->u.source.y = (int32_t)num(t->cell[r][Y]);
        tm = &modes[m++];
        tm->type = 2;
        tm->id = q->target.id;
        tm->adapter = q->target.adapter;
        tm->u.target.v_sync = q->target.refresh;
        tm->u.target.active_cx = tm->u.target.total_cx = sm->u.source.width;
        tm->u.target.active_cy = tm->u.target.total_cy = sm->u.source.height;
        tm->u.target.scan_line = 1;
    }
    /* Then, as Windows does, one inactive path for every source of the adapter of a screen
       that is off; only a connected screen has its target available. */
    if (flags == QDC_ALL_PATHS)
        for (r = 0; r < t->count; r++)
            for (s = 0; !on(t, r) && s < SOURCES_PER_ADAPTER; s++)
            {
                PATH_INFO *q = &paths[p++];
                fill_target(t, r, q);
                q->source.adapter = q->target.adapter;
                q->source.id = (uint32_t)s;
                q->source.mode_idx = q->target.mode_idx = MODE_IDX_INVALID;
            }
    *path_count = p;
    *mode_count = m;
    free(t);
    return 0;
}

int DisplayConfigGetDeviceInfo(HEADER *h)
{
    table *t = load();
    int r, a, rc = 0;
    char text[FIELD_LEN];
    if (!t) return ERROR_INVALID_PARAMETER;
    a = adapter_index(t, h->adapter);
    if (h->type == 1 && h->size >= sizeof(SOURCE_NAME) && a >= 0)
        gdi_name(((SOURCE_NAME *)h)->gdi, a, (int)h->id);
    else if (h->type == 2 && h->size >= sizeof(TARGET_NAME) && (r = find_target(t, h->adapter, h->id)) >= 0)
    {
        TARGET_NAME *n = (TARGET_NAME *)h;
        n->flags = 1 | 4;   /* friendly name from EDID, EDID ids valid */
        n->tech = (uint32_t)strtoul(t->cell[r][TECH], NULL, 10);
        n->edid_mfg = (uint16_t)strtoul(t->cell[r][EDID_MFG], NULL, 16);
        n->edid_prod = (uint16_t)strtoul(t->cell[r][EDID_PROD], NULL, 16);
        n->connector = 0;
        to_utf16(n->name, 64, t->cell[r][NAME]);
        to_utf16(n->path, 128, t->cell[r][PATH]);
    }
    else if (h->type == 4 && h->size >= sizeof(ADAPTER_NAME) && a >= 0)
    {
        for (r = 0; adapter_index(t, luid_of(t, r)) != a; r++) {}
        if (strcmp(t->cell[r][VENDOR], "-"))
            snprintf(text, sizeof text, "\\\\?\\PCI#VEN_%s&DEV_0000#4&0&0&%d#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}", t->cell[r][VENDOR], a);
        else
            snprintf(text, sizeof text, "\\\\?\\ROOT#DISPLAY#%04d#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}", a);
        to_utf16(((ADAPTER_NAME *)h)->path, 128, text);
    }
    else rc = ERROR_INVALID_PARAMETER;
    free(t);
    return rc;
}

/* The paths given become the layout: their screens on, every other screen off. */
int SetDisplayConfig(uint32_t path_count, const PATH_INFO *paths, uint32_t mode_count,
                     const MODE_INFO *modes, uint32_t flags)
{
    table *t = load();
    int placed[MAX_ROWS] = { 0 }, r, right = 0;
    uint32_t i, j;
    if (!t) return ERROR_INVALID_PARAMETER;
    if (!(flags & SDC_USE_SUPPLIED_DISPLAY_CONFIG) || path_count == 0 || !paths) goto refuse;
    for (i = 0; i < path_count; i++)
    {
        const PATH_INFO *p = &paths[i];
        r = find_target(t, p->target.adapter, p->target.id);
        if (r < 0 || !yes(t->cell[r][CONNECTED])) goto refuse;
        if ((p->source.mode_idx != MODE_IDX_INVALID && p->source.mode_idx >= mode_count)
            || (p->target.mode_idx != MODE_IDX_INVALID && p->target.mode_idx >= mode_count)) goto refuse;
        for (j = 0; j < i; j++)
            if ((paths[j].flags & PATH_ACTIVE) && (p->flags & PATH_ACTIVE) && paths[j].source.id == p->source.id
                && same(paths[j].source.adapter, p->source.adapter)) goto refuse;
    }
    for (r = 0; r < t->count; r++)
    {
        strcpy(t->cell[r][ON], "no");
        strcpy(t->cell[r][SOURCE], "-");
    }
    for (i = 0; i < path_count; i++)
    {
        const PATH_INFO *p = &paths[i];
        if (!(p->flags & PATH_ACTIVE)) continue;
        r = find_target(t, p->target.adapter, p->target.id);
        strcpy(t->cell[r][ON], "yes");
        snprintf(t->cell[r][SOURCE], FIELD_LEN, "%u", p->source.id);
        snprintf(t->cell[r][ROTATION], FIELD_LEN, "%u", p->target.rotation ? p->target.rotation : 1);
        if (p->source.mode_idx != MODE_IDX_INVALID)
        {
            const MODE_INFO *m = &modes[p->source.mode_idx];
            snprintf(t->cell[r][X], FIELD_LEN, "%d", m->u.source.x);
            snprintf(t->cell[r][Y], FIELD_LEN, "%d", m->u.source.y);
            snprintf(t->cell[r][WIDTH], FIELD_LEN, "%u", m->u.source.width);
            snprintf(t->cell[r][HEIGHT], FIELD_LEN, "%u", m->u.source.height);
            placed[r] = 1;
            if (m->u.source.x + (int)m->u.source.width > right) right = m->u.source.x + (int)m->u.source.width;
        }
    }
    /* A screen given without a source mode goes to the right of the others at its own size. */
    for (r = 0; r < t->count; r++)
        if (on(t, r) && !placed[r])
        {
            snprintf(t->cell[r][X], FIELD_LEN, "%d", right);
            strcpy(t->cell[r][Y], "0");
            right += (int)num(t->cell[r][WIDTH]);
        }
    r = table_write("displays.txt", t);
    free(t);
    audio_follow_screens();
    return r ? ERROR_INVALID_PARAMETER : 0;
refuse:
    free(t);
    return ERROR_INVALID_PARAMETER;
}

/* A monitor handle is the screen's line number, counted from one. */
int EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    table *t = load();
    int rows[MAX_ROWS], r, n = 0;
    RECT rects[MAX_ROWS];
    (void)clip;
    if (!t) return 0;
    for (r = 0; r < t->count; r++)
        if (on(t, r))
        {
            rects[n] = rect_of(t, r);
            rows[n++] = r;
        }
    /* The file is let go before the callbacks, which call in again. */
    free(t);
    for (r = 0; r < n; r++)
        if (!proc((void *)(intptr_t)(rows[r] + 1), hdc, &rects[r], data)) break;
    return 1;
}

/* The screen behind a monitor handle, or -1 when it is not on. */
static int row_of(const table *t, void *h)
{
    int r = (int)(intptr_t)h - 1;
    return r >= 0 && r < t->count && on(t, r) ? r : -1;
}

int GetMonitorInfoW(void *h, MONITORINFOEXW *info)
{
    table *t = load();
    int r;
    if (!t) return 0;
    if ((r = row_of(t, h)) < 0) { free(t); return 0; }
    info->monitor = rect_of(t, r);
    info->work = info->monitor;
    info->flags = info->monitor.left == 0 && info->monitor.top == 0;   /* MONITORINFOF_PRIMARY */
    if (info->size >= sizeof(MONITORINFOEXW))
        gdi_name(info->device, adapter_index(t, luid_of(t, r)), (int)num(t->cell[r][SOURCE]));
    free(t);
    return 1;
}

/* dxva2: one physical monitor for a screen that answers DDC/CI, none for one that does not. */
int GetNumberOfPhysicalMonitorsFromHMONITOR(void *h, uint32_t *count)
{
    table *t = load();
    int r;
    if (!t) return 0;
    r = row_of(t, h);
    if (r >= 0) *count = yes(t->cell[r][DDC]) ? 1 : 0;
    free(t);
    return r >= 0;
}

int GetPhysicalMonitorsFromHMONITOR(void *h, uint32_t count, PHYSICAL_MONITOR *monitors)
{
    table *t = load();
    int r, ok;
    if (!t) return 0;
    r = row_of(t, h);
    ok = r >= 0 && count >= 1 && yes(t->cell[r][DDC]);
    if (ok)
    {
        monitors[0].handle = h;
        to_utf16(monitors[0].description, 128, t->cell[r][NAME]);
    }
    free(t);
    return ok;
}

/* Only the power mode (VCP code D6) is kept: 1 is on, 2 to 5 are the standby and off states. */
int SetVCPFeature(void *monitor, uint8_t code, uint32_t value)
{
    table *t = load();
    int r, ok;
    if (!t) return 0;
    r = (int)(intptr_t)monitor - 1;
    ok = r >= 0 && r < t->count && yes(t->cell[r][DDC]) && code == 0xD6 && value >= 1 && value <= 5;
    if (ok)
    {
        strcpy(t->cell[r][STANDBY], value == 1 ? "no" : "yes");
        ok = table_write("displays.txt", t) == 0;
    }
    free(t);
    return ok;
}

int DestroyPhysicalMonitors(uint32_t count, PHYSICAL_MONITOR *monitors)
{
    (void)count;
    (void)monitors;
    return 1;
}
