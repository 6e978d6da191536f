/* Stand-in for Media Foundation, not part of ProctorReady: mfplat's startup and attribute store,
   and mf's device enumeration, which lists the video capture devices of cameras.txt in the
   machine folder (see machine.h) in Media Foundation's order. Built as libmfplat.so and
   libmf.so, which is how Mono finds mfplat.dll and mf.dll. */
#include "machine.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define MF_E_ATTRIBUTENOTFOUND ((int32_t)0xC00D36E6)
#define MAX_ITEMS 8

static const GUID IID_IMFAttributes = { 0x2cd2d921, 0xc447, 0x44a7, { 0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3 } };
static const GUID IID_IMFActivate = { 0x7fee9e9a, 0x4a89, 0x47a6, { 0x89, 0x9c, 0xb6, 0xa5, 0x3a, 0x70, 0xfb, 0x67 } };
static const GUID SOURCE_TYPE = { 0xc60ac5fe, 0x252a, 0x478f, { 0xa0, 0xef, 0xbc, 0x8f, 0xa5, 0xf7, 0xca, 0xd3 } };
static const GUID VIDCAP = { 0x8ac3587a, 0x4ae7, 0x42d8, { 0x99, 0xe0, 0x0a, 0x60, 0x13, 0xee, 0xf9, 0x0f } };
static const GUID FRIENDLY_NAME = { 0x60d0e559, 0x52f8, 0x4fa2, { 0xbb, 0xce, 0xac, 0xdb, 0x34, 0xa8, 0xec, 0x01 } };

/* One object serves as both the attribute store and a device's activate: the store keeps the
   GUIDs set on it, an activate its friendly name. */
typedef struct
{
    void **vtbl;
    int refs, activate, items;
    GUID key[MAX_ITEMS], value[MAX_ITEMS];
    char name[FIELD_LEN];
} object;

static int32_t query(object *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same_guid(iid, &IID_IUnknown) && !same_guid(iid, &IID_IMFAttributes) && !(o->activate && same_guid(iid, &IID_IMFActivate)))
        return E_NOINTERFACE;
    __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    *out = o;
    return S_OK;
}

static uint32_t add_ref(object *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t release(object *o)
{
    int n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) free(o);
    return (uint32_t)n;
}

/* The extra arguments of the other slots are harmless to a function that ignores them. */
static int32_t not_implemented(object *o) { (void)o; return E_NOTIMPL; }

static int32_t get_allocated_string(object *o, const GUID *key, uint16_t **value, uint32_t *length)
{
    if (!value || !length) return E_POINTER;
    if (!o->activate || !same_guid(key, &FRIENDLY_NAME)) return MF_E_ATTRIBUTENOTFOUND;
    *value = utf16_dup(o->name);
    for (*length = 0; (*value)[*length]; (*length)++) {}
    return S_OK;
}

static int32_t set_guid(object *o, const GUID *key, const GUID *value)
{
    int i;
    for (i = 0; i < o->items && !same_guid(&o->key[i], key); i++) {}
    if (i == MAX_ITEMS) return E_FAIL;
    if (i == o->items) o->items++;
    o->key[i] = *key;
    o->value[i] = *value;
    return S_OK;
}

/* IUnknown, the 30 methods of IMFAttributes, then IMFActivate's 3. */
static void *vtbl[36] = { [0 ... 35] = (void *)not_implemented, [0] = (void *)query, [1] = (void *)add_ref,
                          [2] = (void *)release, [13] = (void *)get_allocated_string, [24] = (void *)set_guid };

static object *make(int activate, const char *name)
{
    object *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    o->activate = activate;
    if (name) snprintf(o->name, sizeof o->name, "%s", name);
    return o;
}

int32_t MFStartup(int32_t version, int32_t flags)
{
    (void)version;
    (void)flags;
    return S_OK;
}

int32_t MFShutdown(void)
{
    return S_OK;
}

int32_t MFCreateAttributes(void **out, uint32_t size)
{
    (void)size;
    if (!out) return E_POINTER;
    *out = make(0, NULL);
    return S_OK;
}

int32_t MFEnumDeviceSources(object *attributes, void ***activates, uint32_t *count)
{
    table *t;
    int i, r;
    if (!attributes || !activates || !count) return E_POINTER;
    *activates = NULL;
    *count = 0;
    for (i = 0; i < attributes->items && !same_guid(&attributes->key[i], &SOURCE_TYPE); i++) {}
    if (i == attributes->items) return E_INVALIDARG;
    /* Only video capture is simulated; another source type finds nothing. */
    if (!same_guid(&attributes->value[i], &VIDCAP)) return S_OK;
    if (!(t = table_read("cameras.txt"))) return E_FAIL;
    if (t->count > 0)
    {
        /* Mono frees CoTaskMem with free, so the array is malloc'd. */
        *activates = malloc(t->count * sizeof **activates);
        for (r = 0; r < t->count; r++) (*activates)[r] = make(1, t->cell[r][0]);
        *count = (uint32_t)t->count;
    }
    free(t);
    return S_OK;
}
