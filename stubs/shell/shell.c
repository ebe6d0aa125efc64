/* Stand-in for the Windows shell and desktop libraries that VelviZo.Setup calls under Mono.
 * Built by the Makefile into libole32.so (CoCreateInstance gives a shell-link object with IShellLinkW
 * and IPersistFile that saves and loads its own plain link file), libshell32.so (the property store
 * that keeps System.AppUserModel.ID in that link file), libdwmapi.so (DwmSetWindowAttribute answers
 * S_OK) and webview2/libWebView2Loader.so (answers an installed WebView2 runtime version).
 * It is not Windows: a link file here is a UTF-8 text file of key=value lines. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *value; void *extra; } PROPVARIANT;
#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define STDCALL

static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersist = {0x0000010C, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPropertyStore = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99}};
static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID PKEY_AppUserModel = {0x9F4C2855, 0x9F79, 0x4B39, {0xA8, 0xD0, 0xE1, 0xD4, 0x2D, 0xE1, 0xD5, 0xF3}};

/* The fields of a link file, each kept as UTF-8. */
enum { TARGET, ARGUMENTS, DIRECTORY, ICON, DESCRIPTION, SHOW, APPID, FIELDS };
static const char *names[FIELDS] = {"target", "arguments", "directory", "icon", "description", "show", "appid"};

typedef struct {
    void **link_vtbl;    /* IShellLinkW */
    void **persist_vtbl; /* IPersistFile */
    void **store_vtbl;   /* IPropertyStore */
    int refs;
    char *path;          /* the link file that the property store commits to */
    char *field[FIELDS];
} Link;

static int same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

static char *utf8(const WCHAR *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

/* Writes UTF-8 text as UTF-16 into out (capacity in characters, at least 1), or a new buffer when out is NULL. */
static WCHAR *utf16(const char *s, WCHAR *out, int capacity) {
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    if (!out) { capacity = (int)strlen((const char *)p) + 1; out = malloc(capacity * sizeof(WCHAR)); }
    int n = 0;
    while (*p && n < capacity - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 > capacity - 1) break;
            c -= 0x10000; out[n++] = (WCHAR)(0xD800 + (c >> 10)); out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return out;
}

static void set_field(Link *link, int field, char *value) { free(link->field[field]); link->field[field] = value; }

static HRESULT save(Link *link, const char *path) {
    FILE *file = fopen(path, "w");
    if (!file) return E_FAIL;
    fputs("[VelviZo stand-in link]\n", file);
    for (int i = 0; i < FIELDS; i++) if (link->field[i]) fprintf(file, "%s=%s\n", names[i], link->field[i]);
    return fclose(file) == 0 ? S_OK : E_FAIL;
}

static HRESULT load(Link *link, const char *path) {
    FILE *file = fopen(path, "r");
    if (!file) return E_FAIL;
    char line[65536];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\n")] = 0;
        char *equals = strchr(line, '=');
        if (!equals) continue;
        *equals = 0;
        for (int i = 0; i < FIELDS; i++) if (strcmp(line, names[i]) == 0) set_field(link, i, strdup(equals + 1));
    }
    fclose(file);
    return S_OK;
}

static Link *from_link(void *self) { return (Link *)((char *)self - offsetof(Link, link_vtbl)); }
static Link *from_persist(void *self) { return (Link *)((char *)self - offsetof(Link, persist_vtbl)); }
static Link *from_store(void *self) { return (Link *)((char *)self - offsetof(Link, store_vtbl)); }

static HRESULT query(Link *link, const GUID *iid, void **out) {
    if (same(iid, &IID_IUnknown) || same(iid, &IID_IShellLinkW)) *out = &link->link_vtbl;
    else if (same(iid, &IID_IPersist) || same(iid, &IID_IPersistFile)) *out = &link->persist_vtbl;
    else if (same(iid, &IID_IPropertyStore) && link->path) *out = &link->store_vtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    link->refs++;
    return S_OK;
}
static uint32_t add_ref(Link *link) { return (uint32_t)++link->refs; }
static uint32_t release(Link *link) {
    int refs = --link->refs;
    if (refs == 0) { for (int i = 0; i < FIELDS; i++) free(link->field[i]); free(link->path); free(link); }
    return (uint32_t)refs;
}

/* IShellLinkW */
static HRESULT STDCALL l_query(void *s, const GUID *iid, void **out) { return query(from_link(s), iid, out); }
static uint32_t STDCALL l_add_ref(void *s) { return add_ref(from_link(s)); }
static uint32_t STDCALL l_release(void *s) { return release(from_link(s)); }
static HRESULT get(void *s, int field, WCHAR *out, int capacity) {
    if (capacity < 1) return E_FAIL;
    utf16(from_link(s)->field[field], out, capacity);
    return S_OK;
}
static HRESULT set(void *s, int field, const WCHAR *value) { set_field(from_link(s), field, utf8(value)); return S_OK; }
static HRESULT STDCALL l_get_path(void *s, WCHAR *out, int capacity, void *data, uint32_t flags) { (void)data; (void)flags; return get(s, TARGET, out, capacity); }
static HRESULT STDCALL l_get_id_list(void *s, void **out) { (void)s; *out = NULL; return S_FALSE; }
static HRESULT STDCALL l_set_id_list(void *s, void *list) { (void)s; (void)list; return S_OK; }
static HRESULT STDCALL l_get_description(void *s, WCHAR *out, int capacity) { return get(s, DESCRIPTION, out, capacity); }
static HRESULT STDCALL l_set_description(void *s, const WCHAR *value) { return set(s, DESCRIPTION, value); }
static HRESULT STDCALL l_get_directory(void *s, WCHAR *out, int capacity) { return get(s, DIRECTORY, out, capacity); }
static HRESULT STDCALL l_set_directory(void *s, const WCHAR *value) { return set(s, DIRECTORY, value); }
static HRESULT STDCALL l_get_arguments(void *s, WCHAR *out, int capacity) { return get(s, ARGUMENTS, out, capacity); }
static HRESULT STDCALL l_set_arguments(void *s, const WCHAR *value) { return set(s, ARGUMENTS, value); }
static HRESULT STDCALL l_get_hotkey(void *s, uint16_t *out) { (void)s; *out = 0; return S_OK; }
static HRESULT STDCALL l_set_hotkey(void *s, uint16_t value) { (void)s; (void)value; return S_OK; }
static HRESULT STDCALL l_get_show(void *s, int *out) { const char *v = from_link(s)->field[SHOW]; *out = v ? atoi(v) : 1; return S_OK; }
static HRESULT STDCALL l_set_show(void *s, int value) {
    char text[16];
    snprintf(text, sizeof text, "%d", value);
    set_field(from_link(s), SHOW, strdup(text));
    return S_OK;
}
static HRESULT STDCALL l_get_icon(void *s, WCHAR *out, int capacity, int *index) {
    const char *v = from_link(s)->field[ICON];
    const char *comma = v ? strrchr(v, ',') : NULL;
    *index = comma ? atoi(comma + 1) : 0;
    if (capacity < 1) return E_FAIL;
    char *path = strndup(v ? v : "", comma ? (size_t)(comma - v) : strlen(v ? v : ""));
    utf16(path, out, capacity);
    free(path);
    return S_OK;
}
static HRESULT STDCALL l_set_icon(void *s, const WCHAR *value, int index) {
    char *path = utf8(value), *text = malloc(strlen(path) + 16);
    sprintf(text, "%s,%d", path, index);
    free(path);
    set_field(from_link(s), ICON, text);
    return S_OK;
}
static HRESULT STDCALL l_set_relative(void *s, const WCHAR *value, uint32_t reserved) { (void)s; (void)value; (void)reserved; return S_OK; }
static HRESULT STDCALL l_resolve(void *s, void *window, uint32_t flags) { (void)s; (void)window; (void)flags; return S_OK; }
static HRESULT STDCALL l_set_path(void *s, const WCHAR *value) { return set(s, TARGET, value); }
static void *link_vtbl[] = {l_query, l_add_ref, l_release, l_get_path, l_get_id_list, l_set_id_list, l_get_description,
    l_set_description, l_get_directory, l_set_directory, l_get_arguments, l_set_arguments, l_get_hotkey, l_set_hotkey,
    l_get_show, l_set_show, l_get_icon, l_set_icon, l_set_relative, l_resolve, l_set_path};

/* IPersistFile */
static HRESULT STDCALL p_query(void *s, const GUID *iid, void **out) { return query(from_persist(s), iid, out); }
static uint32_t STDCALL p_add_ref(void *s) { return add_ref(from_persist(s)); }
static uint32_t STDCALL p_release(void *s) { return release(from_persist(s)); }
static HRESULT STDCALL p_class(void *s, GUID *out) { (void)s; *out = CLSID_ShellLink; return S_OK; }
static HRESULT STDCALL p_dirty(void *s) { (void)s; return S_OK; }
static HRESULT on_file(void *s, const WCHAR *name, HRESULT (*action)(Link *, const char *)) {
    char *path = utf8(name);
    HRESULT result = action(from_persist(s), path);
    free(path);
    return result;
}
static HRESULT STDCALL p_load(void *s, const WCHAR *name, uint32_t mode) { (void)mode; return on_file(s, name, load); }
static HRESULT STDCALL p_save(void *s, const WCHAR *name, int remember) { (void)remember; return on_file(s, name, save); }
static HRESULT STDCALL p_save_completed(void *s, const WCHAR *name) { (void)s; (void)name; return S_OK; }
static HRESULT STDCALL p_current(void *s, WCHAR **out) { (void)s; *out = NULL; return S_FALSE; }
static void *persist_vtbl[] = {p_query, p_add_ref, p_release, p_class, p_dirty, p_load, p_save, p_save_completed, p_current};

/* IPropertyStore over a saved link file: only System.AppUserModel.ID is kept. */
static int app_id(const PROPERTYKEY *key) { return same(&key->fmtid, &PKEY_AppUserModel) && key->pid == 5; }
static HRESULT STDCALL s_query(void *s, const GUID *iid, void **out) { return query(from_store(s), iid, out); }
static uint32_t STDCALL s_add_ref(void *s) { return add_ref(from_store(s)); }
static uint32_t STDCALL s_release(void *s) { return release(from_store(s)); }
static HRESULT STDCALL s_count(void *s, uint32_t *count) { *count = from_store(s)->field[APPID] ? 1 : 0; return S_OK; }
static HRESULT STDCALL s_at(void *s, uint32_t index, PROPERTYKEY *key) {
    if (index != 0 || !from_store(s)->field[APPID]) return E_FAIL;
    key->fmtid = PKEY_AppUserModel; key->pid = 5;
    return S_OK;
}
static HRESULT STDCALL s_get(void *s, const PROPERTYKEY *key, PROPVARIANT *value) {
    const char *v = from_store(s)->field[APPID];
    memset(value, 0, sizeof *value);
    if (app_id(key) && v) { value->vt = 31; value->value = utf16(v, NULL, 0); }
    return S_OK;
}
static HRESULT STDCALL s_set(void *s, const PROPERTYKEY *key, const PROPVARIANT *value) {
    if (!app_id(key) || value->vt != 31) return E_FAIL;
    set_field(from_store(s), APPID, utf8(value->value));
    return S_OK;
}
static HRESULT STDCALL s_commit(void *s) { Link *link = from_store(s); return save(link, link->path); }
static void *store_vtbl[] = {s_query, s_add_ref, s_release, s_count, s_at, s_get, s_set, s_commit};

static Link *create(void) {
    Link *link = calloc(1, sizeof(Link));
    link->link_vtbl = link_vtbl; link->persist_vtbl = persist_vtbl; link->store_vtbl = store_vtbl;
    return link;
}

/* ole32 */
HRESULT STDCALL CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    (void)outer; (void)context;
    *out = NULL;
    if (!same(clsid, &CLSID_ShellLink)) return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */
    Link *link = create();
    HRESULT result = query(link, iid, out);
    if (result != S_OK) release(link);
    return result;
}

/* shell32 */
HRESULT STDCALL SHGetPropertyStoreFromParsingName(const WCHAR *name, void *bind, int flags, const GUID *iid, void **out) {
    (void)bind; (void)flags;
    *out = NULL;
    Link *link = create();
    link->path = utf8(name);
    HRESULT result = load(link, link->path);
    if (result == S_OK) result = query(link, iid, out);
    if (result != S_OK) { link->refs = 1; release(link); }
    return result;
}

/* dwmapi */
HRESULT STDCALL DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size) {
    (void)window; (void)attribute; (void)value; (void)size;
    return S_OK;
}

/* WebView2Loader: the installed runtime's version, in memory that the caller frees. */
HRESULT STDCALL GetAvailableCoreWebView2BrowserVersionString(const WCHAR *folder, WCHAR **version) {
    (void)folder;
    *version = utf16("131.0.2903.70", NULL, 0);
    return S_OK;
}
