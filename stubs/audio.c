/* Stand-in for Windows' Core Audio, not part of ProctorReady: ole32's CoCreateInstance for the
   MMDevice enumerator and the sound settings' policy config, the COM objects behind them, and
   PropVariantClear, answered from audio.txt in the machine folder (see machine.h), with the
   screens of displays.txt deciding whether HDMI sound is there. Built as libole32.so, which is
   how Mono finds ole32.dll. */
#include "machine.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_NOTFOUND ((int32_t)0x80070490)
#define CLASS_E_NOAGGREGATION ((int32_t)0x80040110)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)
#define AUDCLNT_E_DEVICE_INVALIDATED ((int32_t)0x88890004)
#define VT_EMPTY 0
#define VT_UI4 19
#define VT_LPWSTR 31
#define ACTIVE 1
#define NOTPRESENT 4
#define ALL_FLOWS 2
#define ROLES 3

/* The columns of audio.txt, and of displays.txt those read here. */
enum { ID, FLOW, STATE, FORM, NAME, VOLUME, MUTED, DEFAULT, SCREEN, COLUMNS };
enum { SCREEN_PATH = 4, SCREEN_ON = 10 };

static const char *const flows[] = { "output", "microphone", NULL };
/* Indexed by bit: DEVICE_STATE_ACTIVE 1, DISABLED 2, NOTPRESENT 4, UNPLUGGED 8. */
static const char *const states[] = { "active", "disabled", "notpresent", "unplugged", NULL };
/* In the order of EndpointFormFactor. */
static const char *const forms[] = { "remote", "speakers", "linelevel", "headphones", "microphone",
    "headset", "handset", "passthrough", "spdif", "hdmi", "unknown", NULL };

typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; union { uint32_t ui4; uint16_t *str; } v; uint64_t pad; } PROPVARIANT;

_Static_assert(sizeof(PROPVARIANT) == 24, "PROPVARIANT");

static const GUID CLSID_MMDeviceEnumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID CLSID_PolicyConfig = { 0x870af99c, 0x171d, 0x4f9e, { 0xaf, 0x0d, 0xe6, 0x3d, 0xf4, 0x0c, 0x2b, 0xc9 } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDeviceCollection = { 0x0BD7A1BE, 0x7A1A, 0x44DB, { 0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_IPropertyStore = { 0x886d8eeb, 0x8cf2, 0x4446, { 0x8d, 0x02, 0xcd, 0xba, 0x1d, 0xbd, 0xcf, 0x99 } };
static const GUID IID_IAudioEndpointVolume = { 0x5CDF2C82, 0x841E, 0x4546, { 0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A } };
static const GUID IID_IPolicyConfig = { 0xf8679f50, 0x850a, 0x41cf, { 0x9c, 0x72, 0x43, 0x0f, 0x29, 0x02, 0x90, 0xc8 } };
static const PROPERTYKEY PKEY_Device_FriendlyName = { { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } }, 14 };
static const PROPERTYKEY PKEY_AudioEndpoint_FormFactor = { { 0x1da5d803, 0xd492, 0x4edd, { 0x8c, 0x23, 0xe0, 0xc0, 0xff, 0xee, 0x7f, 0x0e } }, 0 };

/* A vtable slot; every method takes the object first, in the plain C convention of x86-64. */
typedef int32_t (*slot)();

/* Every object here has one interface besides IUnknown. A device, its property store and its
   volume know their endpoint by id; a collection holds the ids it was made with. */
typedef struct
{
    const slot *vtbl;
    const GUID *iid;
    int32_t refs;
    char id[FIELD_LEN];
    uint32_t count;
    char (*ids)[FIELD_LEN];
} object;

static int word(const char *const *list, const char *s)
{
    int i;
    for (i = 0; list[i]; i++)
        if (!strcmp(list[i], s)) return i;
    return -1;
}

/* Whether the screen with this device path is on; a screen that is not listed is not. */
static int screen_on(const table *screens, const char *path)
{
    int r;
    for (r = 0; screens && r < screens->count; r++)
        if (screens->width[r] > SCREEN_ON && !strcasecmp(screens->cell[r][SCREEN_PATH], path))
            return yes(screens->cell[r][SCREEN_ON]);
    return 0;
}

/* Row r becomes the default of its flow; the others of that flow are not. */
static void make_default(table *t, int r)
{
    int q;
    for (q = 0; q < t->count; q++)
        if (!strcmp(t->cell[q][FLOW], t->cell[r][FLOW])) strcpy(t->cell[q][DEFAULT], q == r ? "yes" : "no");
}

/* The endpoints with each one's state now, or NULL when audio.txt is missing or malformed.
   A flow whose default is not active gets the first active endpoint of that flow as its
   default, as Windows does when a device goes, and keeps it: that is written back. */
static table *load(uint32_t *state)
{
    table *t = table_read("audio.txt"), *screens;
    int r, f, moved = 0;
    if (!t) return NULL;
    for (r = 0; r < t->count; r++)
        if (t->width[r] < COLUMNS || word(flows, t->cell[r][FLOW]) < 0 || word(states, t->cell[r][STATE]) < 0
            || word(forms, t->cell[r][FORM]) < 0) { free(t); return NULL; }
    screens = table_read("displays.txt");
    for (r = 0; r < t->count; r++)
    {
        state[r] = 1u << word(states, t->cell[r][STATE]);
        /* Windows removes HDMI sound while its output is off. */
        if (strcmp(t->cell[r][SCREEN], "-") && !screen_on(screens, t->cell[r][SCREEN])) state[r] = NOTPRESENT;
    }
    free(screens);
    for (f = 0; flows[f]; f++)
    {
        int current = -1, first = -1;
        for (r = 0; r < t->count; r++)
            if (!strcmp(t->cell[r][FLOW], flows[f]) && state[r] == ACTIVE)
            {
                if (yes(t->cell[r][DEFAULT])) current = r;
                if (first < 0) first = r;
            }
        /* With no active endpoint the flag stays, and the default comes back with its device. */
        if (current >= 0 || first < 0) continue;
        make_default(t, first);
        moved = 1;
    }
    if (moved) table_write("audio.txt", t);
    return t;
}

static int find(const table *t, const char *id)
{
    int r;
    for (r = 0; r < t->count; r++)
        if (!strcasecmp(t->cell[r][ID], id)) return r;
    return -1;
}

/* The endpoint's row, with its state; NULL with *hr set when it cannot be had. */
static table *endpoint(const char *id, int *row, uint32_t *state, int32_t *hr)
{
    uint32_t all[MAX_ROWS];
    table *t = load(all);
    *hr = E_FAIL;
    if (!t) return NULL;
    if ((*row = find(t, id)) < 0) { free(t); *hr = E_NOTFOUND; return NULL; }
    *state = all[*row];
    *hr = S_OK;
    return t;
}

/* IUnknown, shared by all. */
static int32_t query(object *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!iid || (!same_guid(iid, &IID_IUnknown) && !same_guid(iid, o->iid))) return E_NOINTERFACE;
    __sync_add_and_fetch(&o->refs, 1);
    *out = o;
    return S_OK;
}

static uint32_t add_ref(object *o) { return (uint32_t)__sync_add_and_fetch(&o->refs, 1); }

static uint32_t release(object *o)
{
    int32_t n = __sync_sub_and_fetch(&o->refs, 1);
    if (n == 0)
    {
        free(o->ids);
        free(o);
    }
    return (uint32_t)n;
}

static int32_t not_impl(void) { return E_NOTIMPL; }

/* A new object with one reference, handed out as the interface asked for. */
static int32_t make(const slot *vtbl, const GUID *iid, const char *id, object **made, const GUID *want, void **out)
{
    object *o = calloc(1, sizeof *o);
    int32_t hr;
    if (!o) return E_OUTOFMEMORY;
    o->vtbl = vtbl;
    o->iid = iid;
    o->refs = 1;
    snprintf(o->id, sizeof o->id, "%s", id ? id : "");
    hr = query(o, want, out);
    if (made) *made = hr == S_OK ? o : NULL;
    release(o);
    return hr;
}

/* IPropertyStore: the name and the form factor; any other key is empty, as Windows has it. */
static int same_key(const PROPERTYKEY *a, const PROPERTYKEY *b)
{
    return same_guid(&a->fmtid, &b->fmtid) && a->pid == b->pid;
}

static int32_t store_get_value(object *o, const PROPERTYKEY *key, PROPVARIANT *v)
{
    table *t;
    int r;
    uint32_t state;
    int32_t hr;
    if (!key || !v) return E_POINTER;
    memset(v, 0, sizeof *v);
    if (!(t = endpoint(o->id, &r, &state, &hr))) return hr;
    if (same_key(key, &PKEY_Device_FriendlyName))
    {
        v->vt = VT_LPWSTR;
        v->v.str = utf16_dup(t->cell[r][NAME]);
    }
    else if (same_key(key, &PKEY_AudioEndpoint_FormFactor))
    {
        v->vt = VT_UI4;
        v->v.ui4 = (uint32_t)word(forms, t->cell[r][FORM]);
    }
    free(t);
    return S_OK;
}

static const slot store_vtbl[] = { (slot)query, (slot)add_ref, (slot)release, (slot)not_impl,
    (slot)not_impl, (slot)store_get_value, (slot)not_impl, (slot)not_impl };

/* One column of an endpoint that is there now; a device that has gone answers as Windows does. */
static int32_t active_cell(object *o, int column, char *out)
{
    table *t;
    int r;
    uint32_t state;
    int32_t hr;
    if (!(t = endpoint(o->id, &r, &state, &hr))) return hr;
    strcpy(out, t->cell[r][column]);
    free(t);
    return state == ACTIVE ? S_OK : AUDCLNT_E_DEVICE_INVALIDATED;
}

/* IAudioEndpointVolume: the master level and the mute, read only. */
static int32_t volume_level(object *o, float *out)
{
    char cell[FIELD_LEN];
    int32_t hr;
    long percent;
    if (!out) return E_POINTER;
    if ((hr = active_cell(o, VOLUME, cell))) return hr;
    percent = strtol(cell, NULL, 10);
    *out = (float)(percent < 0 ? 0 : percent > 100 ? 100 : percent) / 100.0f;
    return S_OK;
}

static int32_t volume_mute(object *o, int32_t *out)
{
    char cell[FIELD_LEN];
    int32_t hr;
    if (!out) return E_POINTER;
    if ((hr = active_cell(o, MUTED, cell))) return hr;
    *out = yes(cell);
    return S_OK;
}

/* GetMasterVolumeLevelScalar is slot 9 and GetMute slot 15; the rest up to GetVolumeRange
   are not done. */
static const slot volume_vtbl[] = { (slot)query, (slot)add_ref, (slot)release, (slot)not_impl,
    (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)volume_level,
    (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)volume_mute,
    (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl };

/* IMMDevice */
static int32_t device_activate(object *o, const GUID *iid, uint32_t context, void *params, void **out)
{
    char cell[FIELD_LEN];
    int32_t hr;
    (void)context;
    (void)params;
    if (!out || !iid) return E_POINTER;
    *out = NULL;
    if (!same_guid(iid, &IID_IAudioEndpointVolume)) return E_NOINTERFACE;
    if ((hr = active_cell(o, ID, cell))) return hr;
    return make(volume_vtbl, &IID_IAudioEndpointVolume, o->id, NULL, iid, out);
}

static int32_t device_open_store(object *o, uint32_t access, void **out)
{
    (void)access;
    if (!out) return E_POINTER;
    return make(store_vtbl, &IID_IPropertyStore, o->id, NULL, &IID_IPropertyStore, out);
}

static int32_t device_get_id(object *o, uint16_t **out)
{
    if (!out) return E_POINTER;
    *out = utf16_dup(o->id);
    return *out ? S_OK : E_OUTOFMEMORY;
}

static int32_t device_get_state(object *o, uint32_t *out)
{
    table *t;
    int r;
    uint32_t state;
    int32_t hr;
    if (!out) return E_POINTER;
    if (!(t = endpoint(o->id, &r, &state, &hr))) return hr;
    free(t);
    *out = state;
    return S_OK;
}

static const slot device_vtbl[] = { (slot)query, (slot)add_ref, (slot)release, (slot)device_activate,
    (slot)device_open_store, (slot)device_get_id, (slot)device_get_state };

/* IMMDeviceCollection: the endpoints as they were when it was made. */
static int32_t collection_count(object *o, uint32_t *out)
{
    if (!out) return E_POINTER;
    *out = o->count;
    return S_OK;
}

static int32_t collection_item(object *o, uint32_t i, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (i >= o->count) return E_INVALIDARG;
    return make(device_vtbl, &IID_IMMDevice, o->ids[i], NULL, &IID_IMMDevice, out);
}

static const slot collection_vtbl[] = { (slot)query, (slot)add_ref, (slot)release,
    (slot)collection_count, (slot)collection_item };

/* IMMDeviceEnumerator */
static int32_t enum_endpoints(object *o, int32_t flow, uint32_t mask, void **out)
{
    uint32_t state[MAX_ROWS];
    table *t;
    object *c;
    int r;
    int32_t hr;
    (void)o;
    if (!out) return E_POINTER;
    *out = NULL;
    if (flow < 0 || flow > ALL_FLOWS || mask == 0 || mask > 0xF) return E_INVALIDARG;
    if (!(t = load(state))) return E_FAIL;
    if ((hr = make(collection_vtbl, &IID_IMMDeviceCollection, NULL, &c, &IID_IMMDeviceCollection, out)) == S_OK)
    {
        c->ids = calloc(MAX_ROWS, sizeof *c->ids);
        for (r = 0; c->ids && r < t->count; r++)
            if ((flow == ALL_FLOWS || word(flows, t->cell[r][FLOW]) == flow) && (state[r] & mask))
                strcpy(c->ids[c->count++], t->cell[r][ID]);
    }
    free(t);
    return hr;
}

static int32_t enum_default(object *o, int32_t flow, int32_t role, void **out)
{
    uint32_t state[MAX_ROWS];
    table *t;
    int r;
    int32_t hr = E_NOTFOUND;
    (void)o;
    if (!out) return E_POINTER;
    *out = NULL;
    if (flow < 0 || flow >= ALL_FLOWS || role < 0 || role >= ROLES) return E_INVALIDARG;
    if (!(t = load(state))) return E_FAIL;
    for (r = 0; r < t->count; r++)
        if (word(flows, t->cell[r][FLOW]) == flow && yes(t->cell[r][DEFAULT]) && state[r] == ACTIVE)
        {
            hr = make(device_vtbl, &IID_IMMDevice, t->cell[r][ID], NULL, &IID_IMMDevice, out);
            break;
        }
    free(t);
    return hr;
}

/* Any endpoint Windows knows, whatever its state. */
static int32_t enum_device(object *o, const uint16_t *id, void **out)
{
    char text[FIELD_LEN];
    table *t;
    int r;
    uint32_t state;
    int32_t hr;
    (void)o;
    if (!out || !id) return E_POINTER;
    *out = NULL;
    from_utf16(text, sizeof text, id);
    if (!(t = endpoint(text, &r, &state, &hr))) return hr;
    hr = make(device_vtbl, &IID_IMMDevice, t->cell[r][ID], NULL, &IID_IMMDevice, out);
    free(t);
    return hr;
}

static const slot enumerator_vtbl[] = { (slot)query, (slot)add_ref, (slot)release, (slot)enum_endpoints,
    (slot)enum_default, (slot)enum_device, (slot)not_impl, (slot)not_impl };

/* IPolicyConfig: SetDefaultEndpoint, slot 13, makes an active endpoint the default of its flow
   for every role, as this stand-in keeps one default a flow. */
static int32_t policy_set_default(object *o, const uint16_t *id, int32_t role)
{
    char text[FIELD_LEN];
    table *t;
    int r;
    uint32_t state;
    int32_t hr;
    (void)o;
    if (!id) return E_POINTER;
    if (role < 0 || role >= ROLES) return E_INVALIDARG;
    from_utf16(text, sizeof text, id);
    if (!(t = endpoint(text, &r, &state, &hr))) return hr;
    if (state != ACTIVE) { free(t); return E_INVALIDARG; }
    make_default(t, r);
    hr = table_write("audio.txt", t) ? E_FAIL : S_OK;
    free(t);
    return hr;
}

static const slot policy_vtbl[] = { (slot)query, (slot)add_ref, (slot)release, (slot)not_impl,
    (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)not_impl,
    (slot)not_impl, (slot)not_impl, (slot)not_impl, (slot)policy_set_default, (slot)not_impl };

/* ole32 */
int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    if (!out || !clsid) return E_POINTER;
    *out = NULL;
    if (outer) return CLASS_E_NOAGGREGATION;
    if (same_guid(clsid, &CLSID_MMDeviceEnumerator))
        return make(enumerator_vtbl, &IID_IMMDeviceEnumerator, NULL, NULL, iid, out);
    if (same_guid(clsid, &CLSID_PolicyConfig))
        return make(policy_vtbl, &IID_IPolicyConfig, NULL, NULL, iid, out);
    return REGDB_E_CLASSNOTREG;
}

int32_t PropVariantClear(PROPVARIANT *v)
{
    if (!v) return E_POINTER;
    if (v->vt == VT_LPWSTR) free(v->v.str);
    memset(v, 0, sizeof *v);
    return S_OK;
}

/* The display stand-in calls this after each change of the layout, so sound follows the screens
   at once, as on Windows, and not only at the next read. */
void audio_follow_screens(void)
{
    uint32_t state[MAX_ROWS];
    free(load(state));
}
