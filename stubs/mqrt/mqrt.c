/* Stands in for mqrt.dll, the native MSMQ runtime, under Mono: the entry points MSMQProxy calls,
   answered from the queue store folder that stubs/System.Messaging keeps (layout in its MessageStore.cs). */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MQ_OK 0
#define MQ_ERROR_PROPERTY 0xC00E0002
#define MQ_ERROR_QUEUE_NOT_FOUND 0xC00E0003
#define MQ_ERROR_ILLEGAL_FORMATNAME 0xC00E001E
#define MQ_ERROR_UNSUPPORTED_FORMATNAME_OPERATION 0xC00E0020
#define MQ_ERROR_UNSUPPORTED_ACCESS_MODE 0xC00E0045
#define MQ_ERROR_REMOTE_MACHINE_NOT_AVAILABLE 0xC00E0069
#define MQ_ERROR_MESSAGE_NOT_FOUND 0xC00E0088
#define MQ_INFORMATION_PROPERTY 0x400E0001
#define MQ_INFORMATION_INTERNAL_USER_CERT_EXIST 0x400E000A

#define VT_NULL 1
#define VT_I2 2
#define VT_I4 3
#define VT_BOOL 11
#define VT_UI1 17
#define VT_UI4 19
#define VT_UI8 21
#define VT_LPWSTR 31
#define VT_CLSID 72
#define VT_VECTOR 0x1000

typedef uint16_t WCHAR;
typedef struct { uint32_t cElems; WCHAR **pElems; } CALPWSTR;
typedef struct {
    uint16_t vt, r1, r2, r3;
    union { uint8_t bVal; int16_t iVal; int32_t lVal; uint32_t ulVal; uint64_t uhVal; WCHAR *pwszVal; unsigned char *puuid; CALPWSTR calpwstr; } u;
} PROPVARIANT;
typedef struct { uint32_t cProp; int32_t *aPropID; PROPVARIANT *aPropVar; int32_t *aStatus; } MQPROPS;

/* ---- strings ---- */

static char *to_utf8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00); }
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | (c >> 6); s[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { s[o++] = 0xE0 | (c >> 12); s[o++] = 0x80 | ((c >> 6) & 63); s[o++] = 0x80 | (c & 63); }
        else { s = realloc(s, n * 3 + o + 5); s[o++] = 0xF0 | (c >> 18); s[o++] = 0x80 | ((c >> 12) & 63); s[o++] = 0x80 | ((c >> 6) & 63); s[o++] = 0x80 | (c & 63); }
    }
    s[o] = 0;
    return s;
}

static WCHAR *to_utf16(const char *s)
{
    size_t n = strlen(s), o = 0;
    WCHAR *w = malloc((n + 1) * 2 * sizeof(WCHAR));
    for (size_t i = 0; i < n;) {
        unsigned char c = s[i];
        uint32_t cp; int len;
        if (c < 0x80) { cp = c; len = 1; }
        else if (c < 0xE0) { cp = c & 31; len = 2; }
        else if (c < 0xF0) { cp = c & 15; len = 3; }
        else { cp = c & 7; len = 4; }
        for (int k = 1; k < len && i + k < n; k++) cp = (cp << 6) | (s[i + k] & 63);
        i += len;
        if (cp >= 0x10000) { cp -= 0x10000; w[o++] = 0xD800 + (cp >> 10); w[o++] = 0xDC00 + (cp & 0x3FF); }
        else w[o++] = cp;
    }
    w[o] = 0;
    return w;
}

static int starts_ci(const char *s, const char *prefix) { return strncasecmp(s, prefix, strlen(prefix)) == 0; }

/* ---- store paths ---- */

static void store_root(char *out, size_t size)
{
    const char *root = getenv("MSMQ_STORE");
    if (root && *root) { snprintf(out, size, "%s", root); return; }
    const char *tmp = getenv("TMPDIR");
    snprintf(out, size, "%s/msmq-store", tmp && *tmp ? tmp : "/tmp");
}

static void encode(const char *name, char *out)
{
    for (; *name; name++) {
        unsigned char c = tolower((unsigned char)*name);
        if (isalnum(c) || c == '.' || c == '_' || c == '-') *out++ = c;
        else out += sprintf(out, "%%%02X", c);
    }
    *out = 0;
}

static void decode(const char *enc, char *out)
{
    for (; *enc; enc++) {
        unsigned int c;
        if (*enc == '%' && sscanf(enc + 1, "%2X", &c) == 1) { *out++ = c; enc += 2; }
        else *out++ = *enc;
    }
    *out = 0;
}

static int is_local_machine(const char *m)
{
    char host[256] = "";
    gethostname(host, sizeof host);
    size_t hl = strlen(host);
    return !m || !*m || !strcmp(m, ".") || !strcmp(m, "127.0.0.1") || !strcmp(m, "::1") || !strcasecmp(m, "localhost")
        || !strcasecmp(m, host) || (hl && !strncasecmp(m, host, hl) && m[hl] == '.');
}

typedef struct { char machine[256]; char name[512]; char suffix[256]; int local, system; char qdir[2048]; char mdir[2560]; } ADDR;

/* Parses "Queue=DIRECT=OS:m\private$\q;sub", "FormatName:DIRECT=TCP:ip\q", "m\private$\q;journal", "DIRECT=OS:m\System$;Deadletter". */
static int parse_address(const WCHAR *wide, ADDR *a)
{
    char *text = to_utf8(wide), *s = text, root[1024], enc[1600];
    if (!s) return -1;
    memset(a, 0, sizeof *a);
    if (starts_ci(s, "Queue=")) s += 6;
    if (starts_ci(s, "FormatName:")) s += 11;
    if (starts_ci(s, "DIRECT=")) {
        char *colon = strchr(s, ':');
        if (!colon || !(starts_ci(s + 7, "OS:") || starts_ci(s + 7, "TCP:"))) { free(text); return -1; }
        s = colon + 1;
    }
    char *slash = strchr(s, '\\');
    if (!slash) { free(text); return -1; }
    snprintf(a->machine, sizeof a->machine, "%.*s", (int)(slash - s), s);
    char *semi = strchr(slash + 1, ';');
    snprintf(a->name, sizeof a->name, "%.*s", (int)(semi ? semi - slash - 1 : (long)strlen(slash + 1)), slash + 1);
    if (semi) snprintf(a->suffix, sizeof a->suffix, "%s", semi + 1);
    free(text);
    a->local = is_local_machine(a->machine);
    a->system = !strcasecmp(a->name, "System$");
    store_root(root, sizeof root);
    if (a->local) { encode(a->name, enc); snprintf(a->qdir, sizeof a->qdir, "%s/queues/%s", root, enc); }
    else { char full[800]; snprintf(full, sizeof full, "%s\\%s", a->machine, a->name); encode(full, enc); snprintf(a->qdir, sizeof a->qdir, "%s/outgoing/%s", root, enc); }
    if (!*a->suffix) snprintf(a->mdir, sizeof a->mdir, "%s/msgs", a->qdir);
    else if (!strcasecmp(a->suffix, "journal")) snprintf(a->mdir, sizeof a->mdir, "%s/journal", a->qdir);
    else { encode(a->suffix, enc); snprintf(a->mdir, sizeof a->mdir, "%s/sub/%s", a->qdir, enc); }
    return 0;
}

/* Reads one key of the queue's meta file; returns 0 when the queue has no meta (does not exist). */
static int meta_get(const char *qdir, const char *key, char *out, size_t size)
{
    char path[2100], line[4096];
    snprintf(path, sizeof path, "%s/meta", qdir);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    *out = 0;
    size_t kl = strlen(key);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, key, kl) && line[kl] == '=') { snprintf(out, size, "%s", line + kl + 1); break; }
    }
    fclose(f);
    return 1;
}

static int queue_exists(const ADDR *a) { char v[8]; return a->system || meta_get(a->qdir, "name", v, sizeof v); }

static uint32_t count_messages(const char *dir, uint64_t *bytes)
{
    uint32_t n = 0;
    DIR *d = opendir(dir);
    struct dirent *e;
    if (bytes) *bytes = 0;
    if (!d) return 0;
    while ((e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l > 4 && !strcmp(e->d_name + l - 4, ".msg")) {
            n++;
            if (bytes) { char p[4096]; struct stat st; snprintf(p, sizeof p, "%s/%s", dir, e->d_name); if (!stat(p, &st)) *bytes += st.st_size; }
        }
    }
    closedir(d);
    return n;
}

static void mkdirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(tmp, 0777); *p = '/'; }
    mkdir(tmp, 0777);
}

/* ---- variants ---- */

static void set_string(PROPVARIANT *v, const char *s) { v->vt = VT_LPWSTR; v->u.pwszVal = to_utf16(s); }

static void set_vector(PROPVARIANT *v, char **items, uint32_t n)
{
    v->vt = VT_LPWSTR | VT_VECTOR;
    v->u.calpwstr.cElems = n;
    v->u.calpwstr.pElems = malloc((n ? n : 1) * sizeof(WCHAR *));
    for (uint32_t i = 0; i < n; i++) v->u.calpwstr.pElems[i] = to_utf16(items[i]);
}

static void set_ui4(PROPVARIANT *v, uint32_t x) { v->vt = VT_UI4; v->u.ulVal = x; }

/* Subqueues are the folders under sub/ that hold messages. */
static uint32_t subqueue_names(const ADDR *a, char **names, uint32_t max)
{
    char dir[2100];
    uint32_t n = 0;
    snprintf(dir, sizeof dir, "%s/sub", a->qdir);
    DIR *d = opendir(dir);
    struct dirent *e;
    if (!d) return 0;
    while ((e = readdir(d)) && n < max) {
        char p[4096];
        if (e->d_name[0] == '.') continue;
        snprintf(p, sizeof p, "%s/%s", dir, e->d_name);
        if (!count_messages(p, NULL)) continue;
        names[n] = malloc(strlen(e->d_name) + 1);
        decode(e->d_name, names[n++]);
    }
    closedir(d);
    return n;
}

static void free_names(char **names, uint32_t n) { for (uint32_t i = 0; i < n; i++) free(names[i]); }

/* ---- machine level ---- */

static uint32_t active_queues(char **names, uint32_t max, uint64_t *all_bytes)
{
    char root[1024], dir[1100], host[256] = "";
    const char *kinds[] = { "queues", "outgoing" };
    uint32_t n = 0;
    store_root(root, sizeof root);
    gethostname(host, sizeof host);
    *all_bytes = 0;
    for (int k = 0; k < 2; k++) {
        snprintf(dir, sizeof dir, "%s/%s", root, kinds[k]);
        DIR *d = opendir(dir);
        struct dirent *e;
        if (!d) continue;
        while ((e = readdir(d)) && n < max) {
            char qdir[2100], msgs[2200], name[1024];
            uint64_t bytes;
            if (e->d_name[0] == '.') continue;
            snprintf(qdir, sizeof qdir, "%s/%s", dir, e->d_name);
            snprintf(msgs, sizeof msgs, "%s/msgs", qdir);
            count_messages(msgs, &bytes);
            *all_bytes += bytes;
            if (!meta_get(qdir, "name", name, sizeof name)) continue;
            names[n] = malloc(strlen(name) + strlen(host) + 16);
            if (k == 0) sprintf(names[n++], "DIRECT=OS:%s\\%s", host, name);
            else strcpy(names[n++], name);
        }
        closedir(d);
    }
    return n;
}

static int machine_info(MQPROPS *props)
{
    for (uint32_t i = 0; i < props->cProp; i++) {
        PROPVARIANT *v = &props->aPropVar[i];
        char *names[1024];
        uint64_t bytes;
        uint32_t n = active_queues(names, 1024, &bytes);
        if (props->aStatus) props->aStatus[i] = 0;
        switch (props->aPropID[i]) {
        case 1: set_vector(v, names, n); break;
        case 6: v->vt = VT_UI8; v->u.uhVal = bytes; break;
        default: if (props->aStatus) props->aStatus[i] = MQ_ERROR_PROPERTY; break;
        }
        free_names(names, n);
    }
    return MQ_OK;
}

/* ---- entry points ---- */

int MQMgmtGetInfo(const WCHAR *computerName, const WCHAR *objectName, MQPROPS *props)
{
    char *machine = to_utf8(computerName), *object = to_utf8(objectName);
    int local = is_local_machine(machine);
    free(machine);
    if (!local) { free(object); return MQ_ERROR_REMOTE_MACHINE_NOT_AVAILABLE; }
    if (object && !strcasecmp(object, "MACHINE")) { free(object); return machine_info(props); }
    free(object);
    ADDR a;
    if (parse_address(objectName, &a)) return MQ_ERROR_ILLEGAL_FORMATNAME;
    if (a.local && !queue_exists(&a)) return MQ_ERROR_QUEUE_NOT_FOUND;
    if (!a.local && access(a.qdir, F_OK)) return MQ_ERROR_QUEUE_NOT_FOUND;
    for (uint32_t i = 0; i < props->cProp; i++) {
        PROPVARIANT *v = &props->aPropVar[i];
        char path[2600], *names[256];
        uint64_t bytes;
        uint32_t n;
        if (props->aStatus) props->aStatus[i] = 0;
        switch (props->aPropID[i]) {
        case 4: set_string(v, a.local ? "LOCAL" : "REMOTE"); break;
        case 7: set_ui4(v, count_messages(a.mdir, NULL)); break;
        case 8: count_messages(a.mdir, &bytes); set_ui4(v, (uint32_t)bytes); break;
        case 9: case 10:
            snprintf(path, sizeof path, "%s/journal", a.qdir);
            n = count_messages(path, &bytes);
            set_ui4(v, props->aPropID[i] == 9 ? n : (uint32_t)bytes);
            break;
        case 11: set_string(v, a.local ? "LOCAL CONNECTION" : "WAITING"); break;
        case 12: set_vector(v, names, 0); break;
        case 19: case 20: set_ui4(v, 0); break;
        case 26: n = subqueue_names(&a, names, 256); set_ui4(v, n); free_names(names, n); break;
        case 27: n = subqueue_names(&a, names, 256); set_vector(v, names, n); free_names(names, n); break;
        default: if (props->aStatus) props->aStatus[i] = MQ_ERROR_PROPERTY; break;
        }
    }
    return MQ_OK;
}

int MQGetPrivateComputerInformation(const WCHAR *computerName, MQPROPS *props)
{
    char *machine = to_utf8(computerName);
    int local = is_local_machine(machine);
    free(machine);
    if (!local) return MQ_ERROR_REMOTE_MACHINE_NOT_AVAILABLE;
    for (uint32_t i = 0; i < props->cProp; i++) {
        PROPVARIANT *v = &props->aPropVar[i];
        const char *ds = getenv("MSMQ_DS_ENABLED");
        if (props->aStatus) props->aStatus[i] = 0;
        if (props->aPropID[i] == 5802) { v->vt = VT_BOOL; v->u.ulVal = 0; v->u.iVal = ds && !strcmp(ds, "1") ? -1 : 0; }
        else if (props->aPropID[i] == 5801) set_ui4(v, (6u << 24) | (3u << 16) | 9600);
        else if (props->aStatus) props->aStatus[i] = MQ_ERROR_PROPERTY;
    }
    return MQ_OK;
}

static void parse_guid(const char *text, unsigned char *out)
{
    unsigned int d1 = 0, d2 = 0, d3 = 0, b[8] = { 0 };
    sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]);
    memcpy(out, &d1, 4);
    out[4] = d2; out[5] = d2 >> 8; out[6] = d3; out[7] = d3 >> 8;
    for (int i = 0; i < 8; i++) out[8 + i] = b[i];
}

int MQGetQueueProperties(const WCHAR *formatName, MQPROPS *props)
{
    ADDR a;
    char value[4096];
    if (parse_address(formatName, &a)) return MQ_ERROR_ILLEGAL_FORMATNAME;
    if (!a.local) return MQ_ERROR_UNSUPPORTED_FORMATNAME_OPERATION;
    if (!meta_get(a.qdir, "name", value, sizeof value)) return MQ_ERROR_QUEUE_NOT_FOUND;
    for (uint32_t i = 0; i < props->cProp; i++) {
        PROPVARIANT *v = &props->aPropVar[i];
        const char *key = NULL;
        int id = props->aPropID[i];
        if (props->aStatus) props->aStatus[i] = 0;
        switch (id) {
        case 101: key = "guid"; break;
        case 103: key = "name"; break;
        case 104: key = "journal"; break;
        case 105: key = "quota"; break;
        case 107: key = "jquota"; break;
        case 108: key = "label"; break;
        case 109: key = "created"; break;
        case 110: key = "modified"; break;
        case 111: key = "auth"; break;
        case 112: key = "privlevel"; break;
        case 113: key = "transactional"; break;
        }
        if (!key) { if (props->aStatus) props->aStatus[i] = MQ_ERROR_PROPERTY; continue; }
        meta_get(a.qdir, key, value, sizeof value);
        switch (id) {
        case 101:
            if (v->vt != VT_CLSID || !v->u.puuid) { v->vt = VT_CLSID; v->u.puuid = malloc(16); }
            parse_guid(value, v->u.puuid);
            break;
        case 103: case 108: set_string(v, value); break;
        case 104: case 111: case 113: v->vt = VT_UI1; v->u.uhVal = 0; v->u.bVal = (uint8_t)atoi(value); break;
        case 109: case 110: v->vt = VT_I4; v->u.uhVal = 0; v->u.lVal = (int32_t)atol(value); break;
        default: set_ui4(v, (uint32_t)strtoul(value, NULL, 10)); break;
        }
    }
    return MQ_OK;
}

/* The handle is the message folder of the queue, the form MessageQueue.ReadHandle gives too. */
int MQOpenQueue(const WCHAR *formatName, int access, int shareMode, void **handle)
{
    ADDR a;
    (void)shareMode;
    if (parse_address(formatName, &a)) return MQ_ERROR_ILLEGAL_FORMATNAME;
    if (!a.local) return MQ_ERROR_UNSUPPORTED_FORMATNAME_OPERATION;
    if (!queue_exists(&a)) return MQ_ERROR_QUEUE_NOT_FOUND;
    if (access == 4 && (!*a.suffix || !strcasecmp(a.suffix, "journal") || a.system)) return MQ_ERROR_UNSUPPORTED_ACCESS_MODE;
    mkdirs(a.mdir);
    *handle = strdup(a.mdir);
    return MQ_OK;
}

int MQCloseQueue(void *handle) { free(handle); return MQ_OK; }

int MQMoveMessage(void *source, void *target, long long lookupId, void *transaction)
{
    (void)transaction;
    for (int p = 0; p < 8; p++) {
        char from[4200], to[4200];
        snprintf(from, sizeof from, "%s/%d_%020lld.msg", (char *)source, p, lookupId);
        snprintf(to, sizeof to, "%s/%d_%020lld.msg", (char *)target, p, lookupId);
        if (!access(from, F_OK)) return rename(from, to) ? MQ_ERROR_MESSAGE_NOT_FOUND : MQ_OK;
    }
    return MQ_ERROR_MESSAGE_NOT_FOUND;
}

int MQFreeMemory(void *memory) { free(memory); return MQ_OK; }

/* The internal certificate is a marker file in the store: registered once, then reported as existing. */
int MQRegisterCertificate(int flags, void *certBuffer, int certBufferLength)
{
    char root[1024], path[1100];
    (void)certBuffer; (void)certBufferLength;
    store_root(root, sizeof root);
    mkdirs(root);
    snprintf(path, sizeof path, "%s/internal-certificate", root);
    if (!access(path, F_OK) && flags == 2) return MQ_INFORMATION_INTERNAL_USER_CERT_EXIST;
    FILE *f = fopen(path, "w");
    if (f) fclose(f);
    return MQ_OK;
}
