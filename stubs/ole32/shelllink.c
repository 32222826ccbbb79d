/* Stand-in for ole32's CoCreateInstance and the Shell's ShellLink object, which Mono on Linux
 * lacks (RealMachine's shortcuts). Found by Mono as libole32.so on LD_LIBRARY_PATH.
 * The object answers IUnknown, IShellLinkW and IPersistFile (in the order RealMachine declares
 * them) and IPropertyStore (the AppUserModelID a shortcut carries). Save writes the fields as
 * plain Key=value lines in UTF-8; Load reads them back. PropVariantClear frees what GetValue gave.
 * The slots Manor never calls keep their place in the vtables and answer E_NOTIMPL. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wch;
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define FILE_NOT_FOUND ((HRESULT)0x80070002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define VT_EMPTY 0
#define VT_LPWSTR 31

static const GUID IUnknownId = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID ShellLinkId = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID ShellLinkWId = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID PersistFileId = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID PersistId = {0x0000010C, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID PropertyStoreId = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99}};

typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *value; void *more; } PROPVARIANT;
/* System.AppUserModel.ID */
static const PROPERTYKEY AppIdKey = {{0x9F4C2855, 0x9F79, 0x4B39, {0xA8, 0xD0, 0xE1, 0xD4, 0x2D, 0xE1, 0xD5, 0xF3}}, 5};

enum { PATH, ARGUMENTS, WORKINGDIRECTORY, DESCRIPTION, ICONLOCATION, APPID, FIELDS };
static const char *names[FIELDS] = {"Path", "Arguments", "WorkingDirectory", "Description", "IconLocation", "AppId"};

typedef struct {
    void **link, **persist, **store;   /* one vtable pointer per interface */
    int refs;
    wch *field[FIELDS];
    int iconIndex;
} Link;

static Link *from(void *self, int slot) { return (Link *)((void ***)self - slot); }

static const wch empty[1] = {0};
static size_t wlen(const wch *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static wch *wdup(const wch *s) { size_t n = wlen(s); wch *d = malloc((n + 1) * sizeof(wch)); if (d) { memcpy(d, s ? s : empty, n * sizeof(wch)); d[n] = 0; } return d; }

/* UTF-16 to UTF-8, in a new string. */
static char *utf8(const wch *s)
{
    size_t n = wlen(s), o = 0;
    char *d = malloc(n * 3 + 1);
    for (size_t i = 0; d && i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) d[o++] = c;
        else if (c < 0x800) { d[o++] = 0xC0 | c >> 6; d[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { d[o++] = 0xE0 | c >> 12; d[o++] = 0x80 | (c >> 6 & 63); d[o++] = 0x80 | (c & 63); }
        else { d[o++] = 0xF0 | c >> 18; d[o++] = 0x80 | (c >> 12 & 63); d[o++] = 0x80 | (c >> 6 & 63); d[o++] = 0x80 | (c & 63); }
    }
    if (d) d[o] = 0;
    return d;
}

/* UTF-8 to UTF-16, in a new string. */
static wch *utf16(const char *s)
{
    size_t n = strlen(s), o = 0;
    wch *d = malloc((n + 1) * sizeof(wch));
    for (size_t i = 0; d && i < n;) {
        unsigned char b = s[i];
        int more = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        uint32_t c = more == 3 ? b & 7 : more == 2 ? b & 15 : more == 1 ? b & 31 : b;
        for (i++; more-- > 0 && i < n; i++) c = c << 6 | (s[i] & 63);
        if (c >= 0x10000) { c -= 0x10000; d[o++] = 0xD800 + (c >> 10); d[o++] = 0xDC00 + (c & 0x3FF); }
        else d[o++] = c;
    }
    if (d) d[o] = 0;
    return d;
}

static HRESULT set(Link *l, int f, const wch *v) { wch *d = wdup(v); if (!d) return E_OUTOFMEMORY; free(l->field[f]); l->field[f] = d; return S_OK; }
static HRESULT get(Link *l, int f, wch *out, int size)
{
    if (!out || size <= 0) return E_POINTER;
    size_t n = wlen(l->field[f]);
    if (n >= (size_t)size) n = size - 1;
    memcpy(out, l->field[f] ? l->field[f] : empty, n * sizeof(wch));
    out[n] = 0;
    return S_OK;
}

static HRESULT QueryInterface(Link *l, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (!memcmp(iid, &IUnknownId, sizeof(GUID)) || !memcmp(iid, &ShellLinkWId, sizeof(GUID))) *out = &l->link;
    else if (!memcmp(iid, &PersistFileId, sizeof(GUID)) || !memcmp(iid, &PersistId, sizeof(GUID))) *out = &l->persist;
    else if (!memcmp(iid, &PropertyStoreId, sizeof(GUID))) *out = &l->store;
    else { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&l->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}
static uint32_t AddRef(Link *l) { return __atomic_add_fetch(&l->refs, 1, __ATOMIC_SEQ_CST); }
static HRESULT NotImplemented(void) { return E_NOTIMPL; }
static uint32_t Release(Link *l)
{
    int left = __atomic_sub_fetch(&l->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) { for (int f = 0; f < FIELDS; f++) free(l->field[f]); free(l); }
    return left;
}

/* IShellLinkW */
static HRESULT L_QI(void *s, const GUID *iid, void **o) { return QueryInterface(from(s, 0), iid, o); }
static uint32_t L_AddRef(void *s) { return AddRef(from(s, 0)); }
static uint32_t L_Release(void *s) { return Release(from(s, 0)); }
static HRESULT L_GetPath(void *s, wch *f, int n, void *data, uint32_t flags) { (void)data; (void)flags; return get(from(s, 0), PATH, f, n); }
static HRESULT L_SetDescription(void *s, const wch *v) { return set(from(s, 0), DESCRIPTION, v); }
static HRESULT L_SetWorkingDirectory(void *s, const wch *v) { return set(from(s, 0), WORKINGDIRECTORY, v); }
static HRESULT L_GetArguments(void *s, wch *v, int n) { return get(from(s, 0), ARGUMENTS, v, n); }
static HRESULT L_SetArguments(void *s, const wch *v) { return set(from(s, 0), ARGUMENTS, v); }
static HRESULT L_SetIconLocation(void *s, const wch *v, int i) { from(s, 0)->iconIndex = i; return set(from(s, 0), ICONLOCATION, v); }
static HRESULT L_SetPath(void *s, const wch *v) { return set(from(s, 0), PATH, v); }
static void *linkTable[] = {L_QI, L_AddRef, L_Release, L_GetPath, NotImplemented, NotImplemented, NotImplemented,
    L_SetDescription, NotImplemented, L_SetWorkingDirectory, L_GetArguments, L_SetArguments, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, L_SetIconLocation, NotImplemented, NotImplemented, L_SetPath};

/* IPersistFile */
static HRESULT P_QI(void *s, const GUID *iid, void **o) { return QueryInterface(from(s, 1), iid, o); }
static uint32_t P_AddRef(void *s) { return AddRef(from(s, 1)); }
static uint32_t P_Release(void *s) { return Release(from(s, 1)); }
static HRESULT P_Load(void *s, const wch *file, uint32_t mode)
{
    Link *l = from(s, 1);
    (void)mode;
    char *name = utf8(file), line[65536];
    FILE *f = name ? fopen(name, "r") : NULL;
    free(name);
    if (!f) return errno == ENOENT ? FILE_NOT_FOUND : E_FAIL;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        if (!strcmp(line, "IconIndex")) { l->iconIndex = atoi(eq + 1); continue; }
        for (int k = 0; k < FIELDS; k++)
            if (!strcmp(line, names[k])) { wch *v = utf16(eq + 1); free(l->field[k]); l->field[k] = v; }
    }
    fclose(f);
    return S_OK;
}
static HRESULT P_Save(void *s, const wch *file, int remember)
{
    Link *l = from(s, 1);
    (void)remember;
    char *name = utf8(file);
    FILE *f = name ? fopen(name, "w") : NULL;
    free(name);
    if (!f) return errno == ENOENT ? FILE_NOT_FOUND : E_FAIL;
    for (int k = 0; k < FIELDS; k++) {
        char *v = utf8(l->field[k]);
        if (l->field[k] && v) fprintf(f, "%s=%s\n", names[k], v);
        free(v);
    }
    fprintf(f, "IconIndex=%d\n", l->iconIndex);
    return fclose(f) == 0 ? S_OK : E_FAIL;
}
static void *persistTable[] = {P_QI, P_AddRef, P_Release, NotImplemented, NotImplemented, P_Load, P_Save, NotImplemented, NotImplemented};

/* IPropertyStore: the one property a shortcut keeps here, its AppUserModelID. */
static int isAppId(const PROPERTYKEY *k) { return k && !memcmp(k, &AppIdKey, sizeof(PROPERTYKEY)); }
static HRESULT S_QI(void *s, const GUID *iid, void **o) { return QueryInterface(from(s, 2), iid, o); }
static uint32_t S_AddRef(void *s) { return AddRef(from(s, 2)); }
static uint32_t S_Release(void *s) { return Release(from(s, 2)); }
static HRESULT S_GetValue(void *s, const PROPERTYKEY *k, PROPVARIANT *v)
{
    Link *l = from(s, 2);
    if (!v) return E_POINTER;
    memset(v, 0, sizeof *v);
    if (!isAppId(k) || !l->field[APPID]) return S_OK;   /* an unknown property reads as empty */
    if (!(v->value = wdup(l->field[APPID]))) return E_OUTOFMEMORY;
    v->vt = VT_LPWSTR;
    return S_OK;
}
static HRESULT S_SetValue(void *s, const PROPERTYKEY *k, const PROPVARIANT *v)
{
    if (!v) return E_POINTER;
    if (!isAppId(k)) return S_OK;
    if (v->vt == VT_EMPTY) { free(from(s, 2)->field[APPID]); from(s, 2)->field[APPID] = NULL; return S_OK; }
    return v->vt == VT_LPWSTR ? set(from(s, 2), APPID, v->value) : E_FAIL;
}
static HRESULT S_Commit(void *s) { (void)s; return S_OK; }
static void *storeTable[] = {S_QI, S_AddRef, S_Release, NotImplemented, NotImplemented, S_GetValue, S_SetValue, S_Commit};

HRESULT PropVariantClear(PROPVARIANT *v)
{
    if (!v) return E_POINTER;
    if (v->vt == VT_LPWSTR) free(v->value);
    memset(v, 0, sizeof *v);
    return S_OK;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &ShellLinkId, sizeof(GUID))) return (HRESULT)0x80040154;   /* REGDB_E_CLASSNOTREG */
    Link *l = calloc(1, sizeof *l);
    if (!l) return E_OUTOFMEMORY;
    l->link = linkTable;
    l->persist = persistTable;
    l->store = storeTable;
    l->refs = 1;
    HRESULT hr = QueryInterface(l, iid, out);
    Release(l);
    return hr;
}
