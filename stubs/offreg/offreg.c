/*
 * Stands in for offreg.dll, Windows' offline registry library, which exists on Windows only: the
 * functions OfflineRegistryWriter calls, built as liboffreg.so beside the assemblies, where Mono
 * looks for "offreg.dll". A hive is a tree of keys in memory; its file is text, not the Windows
 * hive format: a first line "offreg-standin <major>.<minor>" (the version ORSaveHive was given),
 * then per key "[Path\To\Key]" and its values, one a line, as
 *   "Name"=sz:text   "Name"=dword:1   "Name"=qword:1   "Name"=hex(3):0a,ff
 * ("@" names the default value). An empty file opens as an empty hive.
 * Error codes are Win32's: 2 not found, 13 invalid data, 234 more data, 259 no more items,
 * 1020 key has children.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct value {
    char *name;
    uint32_t type;
    unsigned char *data;
    uint32_t size;
    struct value *next;
} value;

typedef struct key {
    char *name;
    struct key *parent, *children, *next;
    value *values;
} key;

static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1), *p = r;
    for (; i < n; i++) {
        uint16_t c = s[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return r;
}

/* UTF-8 to UTF-16 code units; returns the count written (no terminator). */
static size_t utf16(const char *s, uint16_t *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint16_t c;
        if (*p < 0x80) c = *p++;
        else if ((*p & 0xE0) == 0xC0) { c = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else { c = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
        out[n++] = c;
    }
    return n;
}

static key *child(key *k, const char *name, size_t len)
{
    for (key *c = k->children; c; c = c->next)
        if (strlen(c->name) == len && strncasecmp(c->name, name, len) == 0) return c;
    return NULL;
}

static key *add_child(key *k, const char *name, size_t len)
{
    key *c = calloc(1, sizeof(key)), **tail = &k->children;
    c->name = strndup(name, len);
    c->parent = k;
    while (*tail) tail = &(*tail)->next;
    *tail = c;
    return c;
}

/* Walks a backslash-separated path below k, creating missing keys when create is set. */
static key *walk(key *k, const char *path, int create, int *created)
{
    while (path && *path && k) {
        const char *end = strchr(path, '\\');
        size_t len = end ? (size_t)(end - path) : strlen(path);
        key *c = child(k, path, len);
        if (!c && create) { c = add_child(k, path, len); if (created) *created = 1; }
        k = c;
        path = end ? end + 1 : NULL;
    }
    return k;
}

static void set_value(key *k, const char *name, uint32_t type, const unsigned char *data, uint32_t size)
{
    value *v = k->values, **tail = &k->values;
    for (; v; tail = &v->next, v = v->next)
        if (strcasecmp(v->name, name) == 0) break;
    if (!v) { v = calloc(1, sizeof(value)); v->name = strdup(name); *tail = v; }
    free(v->data);
    v->type = type;
    v->size = size;
    v->data = malloc(size ? size : 1);
    memcpy(v->data, data, size);
}

static void parse_value(key *k, char *line)
{
    char *eq = strstr(line, "\"=");
    if (line[0] != '"' || !eq) return;
    *eq = 0;
    char *name = strcmp(line + 1, "@") == 0 ? "" : line + 1, *text = eq + 2;
    unsigned char buf[65536];
    uint32_t size = 0, type;
    if (strncmp(text, "sz:", 3) == 0) {
        size = (uint32_t)(utf16(text + 3, (uint16_t *)buf) * 2 + 2);
        buf[size - 2] = buf[size - 1] = 0;
        type = 1;
    } else if (strncmp(text, "dword:", 6) == 0) {
        int32_t d = (int32_t)strtol(text + 6, NULL, 10);
        memcpy(buf, &d, size = 4);
        type = 4;
    } else if (strncmp(text, "qword:", 6) == 0) {
        int64_t q = strtoll(text + 6, NULL, 10);
        memcpy(buf, &q, size = 8);
        type = 11;
    } else if (sscanf(text, "hex(%u):", &type) == 1) {
        char *p = strchr(text, ':') + 1;
        while (*p) { buf[size++] = (unsigned char)strtoul(p, &p, 16); if (*p == ',') p++; else break; }
    } else return;
    set_value(k, name, type, buf, size);
}

static void save_key(FILE *f, key *k, const char *path)
{
    if (k->parent) {
        fprintf(f, "[%s]\n", path);
        for (value *v = k->values; v; v = v->next) {
            fprintf(f, "\"%s\"=", *v->name ? v->name : "@");
            if (v->type == 1 && v->size >= 2) {
                uint16_t *w = calloc(v->size / 2 + 1, 2);
                memcpy(w, v->data, v->size);
                char *s = utf8(w);
                fprintf(f, "sz:%s\n", s);
                free(s);
                free(w);
            } else if (v->type == 4 && v->size == 4) {
                int32_t d; memcpy(&d, v->data, 4); fprintf(f, "dword:%d\n", d);
            } else if (v->type == 11 && v->size == 8) {
                int64_t q; memcpy(&q, v->data, 8); fprintf(f, "qword:%lld\n", (long long)q);
            } else {
                fprintf(f, "hex(%u):", v->type);
                for (uint32_t i = 0; i < v->size; i++) fprintf(f, i ? ",%02x" : "%02x", v->data[i]);
                fputc('\n', f);
            }
        }
    }
    for (key *c = k->children; c; c = c->next) {
        char *sub = malloc(strlen(path) + strlen(c->name) + 2);
        sprintf(sub, *path ? "%s\\%s" : "%s%s", path, c->name);
        save_key(f, c, sub);
        free(sub);
    }
}

uint32_t OROpenHive(const uint16_t *lpHivePath, key **phkResult)
{
    char *path = utf8(lpHivePath), line[65536];
    FILE *f = fopen(path, "r");
    free(path);
    if (!f) return 2;
    key *root = calloc(1, sizeof(key)), *current = root;
    root->name = strdup("");
    if (fgets(line, sizeof line, f) && strncmp(line, "offreg-standin ", 15) != 0) { fclose(f); return 13; }
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        if (line[0] == '[') { line[strlen(line) - 1] = 0; current = walk(root, line + 1, 1, NULL); }
        else parse_value(current, line);
    }
    fclose(f);
    *phkResult = root;
    return 0;
}

uint32_t ORCloseHive(key *hive) { (void)hive; return 0; }

uint32_t ORSaveHive(key *hive, const uint16_t *lpHivePath, uint32_t major, uint32_t minor)
{
    char *path = utf8(lpHivePath);
    FILE *f = fopen(path, "w");
    free(path);
    if (!f) return 5;
    fprintf(f, "offreg-standin %u.%u\n", major, minor);
    save_key(f, hive, "");
    fclose(f);
    return 0;
}

uint32_t OROpenKey(key *k, const uint16_t *lpSubKeyName, key **phkResult)
{
    char *path = utf8(lpSubKeyName);
    key *found = walk(k, path, 0, NULL);
    free(path);
    if (!found) return 2;
    *phkResult = found;
    return 0;
}

uint32_t ORCreateKey(key *k, const uint16_t *lpSubKey, const uint16_t *lpClass, uint32_t dwOptions,
                     void *pSecurityDescriptor, key **phkResult, uint32_t *pdwDisposition)
{
    (void)lpClass; (void)dwOptions; (void)pSecurityDescriptor;
    char *path = utf8(lpSubKey);
    int created = 0;
    *phkResult = walk(k, path, 1, &created);
    free(path);
    if (pdwDisposition) *pdwDisposition = created ? 1 : 2;
    return 0;
}

uint32_t ORCloseKey(key *k) { (void)k; return 0; }

uint32_t ORDeleteKey(key *k, const uint16_t *lpSubKey)
{
    char *path = utf8(lpSubKey);
    key *target = walk(k, path, 0, NULL), **link;
    free(path);
    if (!target || !target->parent) return 2;
    if (target->children) return 1020;
    for (link = &target->parent->children; *link != target; link = &(*link)->next) {}
    *link = target->next;
    return 0;
}

uint32_t OREnumKey(key *k, uint32_t dwIndex, uint16_t *lpName, uint32_t *lpcName,
                   uint16_t *lpClass, uint32_t *lpcClass, void **lpftLastWriteTime)
{
    (void)lpClass; (void)lpcClass; (void)lpftLastWriteTime;
    key *c = k->children;
    for (; c && dwIndex; dwIndex--) c = c->next;
    if (!c) return 259;
    uint16_t name[1024];
    size_t n = utf16(c->name, name);
    if (n >= *lpcName) return 234;
    memcpy(lpName, name, n * 2);
    lpName[n] = 0;
    *lpcName = (uint32_t)n;
    return 0;
}

uint32_t ORSetValue(key *k, const uint16_t *lpValueName, uint32_t dwType, const unsigned char *lpData, uint32_t cbData)
{
    char *name = utf8(lpValueName);
    set_value(k, name ? name : "", dwType, lpData, cbData);
    free(name);
    return 0;
}
