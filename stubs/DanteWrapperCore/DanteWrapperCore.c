/*
 * Stand-in for Audinate's DanteWrapperCore.dll (the Dante API: routing, conmon, browsing), built as
 * DanteWrapperCore.dll.so. It implements only the entry points 002_DanteService reaches, over simulated
 * devices read from a device file. Nothing here talks to real Dante devices.
 *
 * Environment:
 *   Dante__DeviceFile    path of the device file (no devices when unset).
 *   Dante__MdnsEndpoint  ip:port (e.g. 127.0.0.1:5354). When set, _dapi_new starts a thread bound there
 *                        that answers each query for PTR _netaudio-arc._udp.local with one response per
 *                        device: answer PTR _netaudio-arc._udp.local -> <name>._netaudio-arc._udp.local and
 *                        additional A <name>.local -> the device's current IPv4. Replies go only to the
 *                        sender of the query. Other questions are ignored. A device also announces itself,
 *                        unasked, with that response to every address that has queried (the first 8), when
 *                        it comes up under a new name (_dr_device_close_rename) and when it is back after a
 *                        reset.
 *
 * Device file: one device per line, '#' starts a comment, ';'-separated key=value pairs:
 *   name=AMP-1;ip=127.0.0.11;mac=00:1d:c1:00:00:01;tx=Out1,Out2;rx=In1,In2;manufacturer=Evvofen;model=DA-63
 * Optional keys: version=1.2.3 (model/software/firmware version, default 1.0.0), flows=N (max tx flows,
 * default 8). The file is re-read at most once a second (on processing ticks, mDNS queries, opens);
 * devices dropped from it stop answering (mDNS, browse REMOVED, conmon) and new ones appear. If the file
 * can't be read the last read stays. Each device is keyed by its line's name: a rename (_dr_device_close_rename)
 * lives in memory only; a factory reset restores the name and interface settings from the line. A reset (soft
 * or factory) restarts the device: it replies, then answers nothing (mDNS, conmon, browse, opens) until it is
 * back RESTART (3) seconds later, on a processing tick.
 *
 * Asynchrony: requests return AUD_SUCCESS with a fresh non-zero request id; completions, conmon replies,
 * connection-state changes and browse node changes are delivered only from _dante_runtime_process, on
 * the caller's thread, outside the library lock.
 *
 * Values (match the managed enums in 002_DanteService/src/DanteApi/Unmanaged/Types/NativeTypes.cs): AUD_STATUS as Aud_api.cs;
 * dr_device_state_t RESOLVED=0 ACTIVE=1 (+ RESOLVING=2 QUERYING=3); dr_device_component_t RX=0 TX=1 TXFLOWS=2;
 * RxStatus IDLE=0 SUBSCRIBE_SELF=1 DYNAMIC=2 MANUAL=3 (tx channel in a manual flow) RESOLVE_FAIL=5;
 * conmon_client_state_t NO_CONNECTION=0
 * CONNECTING=1 CONNECTED=2; conmon_channel_type STATUS=0, direction RX=0; interface flags UP=1 STATIC=2,
 * mode SWITCHED=1; db_browse_types_t CONMON_DEVICE=1 ALL=0xFF; db_node_type_t DEVICE=0;
 * db_node_change_t NONE=0 DEVICE_UPDATED=1 REMOVED=2.
 *
 * Conmon message bodies (all 16/32-bit fields big-endian; IPv4 addresses are 4 bytes in network order):
 *   header: +0 u16 version (1), +2 u16 type, +4 u32 congestion delay (us)          = 8 bytes
 *   types: GPIO_STATUS=1 INTERFACE_STATUS=2 MANF_VERSIONS_QUERY=3 MANF_VERSIONS_STATUS=4
 *          GPIO_QUERY=0x11 INTERFACE_QUERY=0x12 GPIO_CONTROL=0x21 INTERFACE_CONTROL=0x22 SYS_RESET=0x23
 *   GPIO_CONTROL:      +8 u16 fields (1 = set outputs), +10 u16 n, +12 n x {u32 mask, u32 values}
 *   INTERFACE_CONTROL: +8 u16 n, +12 n x {u16 index, u16 mode (1 static, 2 dhcp), ip, mask, dns, gw}
 *                      (n = 0 is an interface query)
 *   SYS_RESET:         +8 u16 mode (0 soft: reboot settings become current; 1 factory)
 *   GPIO_STATUS:       +8 u16 n, +12 n x {u32 trigger_mask, input_mask, input_value, output_mask, output_value}
 *   INTERFACE_STATUS:  +8 u16 n, +10 u16 mode, +12 u32 switch flags, +16 n x 56 bytes {mac[6], pad[2],
 *                      u32 link speed, u32 flags, ip, mask, dns, gw, u32 reboot configured, u32 reboot flags,
 *                      reboot ip, mask, dns, gw}
 *   MANF_VERSIONS_STATUS: +8 manufacturer[16], +24 manufacturer name[64], +88 model id[8], +96 model name[64],
 *                      +160 u32 model version, +164 serial id[8], +172 u32 capabilities, +176 version string[32],
 *                      +208 software {u8 major, u8 minor, u16 bugfix, u32 build}, +216 firmware (same)
 * Any body sent to a device, built here or raw (DeviceController conmon/control), is handled by its type:
 * GPIO_CONTROL/GPIO_QUERY -> GPIO_STATUS; INTERFACE_CONTROL/INTERFACE_QUERY/SYS_RESET -> INTERFACE_STATUS;
 * MANF_VERSIONS_QUERY -> MANF_VERSIONS_STATUS; other types get no reply. E.g. raw hex 0001000300000000 is a
 * manufacturer-versions query. The reply head echoes the request's message class and vendor id.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

enum { AUD_SUCCESS = 0, AUD_ERR_INVALIDPARAMETER = 3, AUD_ERR_INVALIDSTATE = 5, AUD_ERR_NOTFOUND = 11,
       AUD_ERR_RANGE = 13, AUD_ERR_ADDRINUSE = 17, DR_ERR_INVALID_HANDLE = 256, DR_ERR_NO_MORE_HANDLES = 257 };
enum { ST_RESOLVED = 0, ST_ACTIVE = 1, ST_RESOLVING = 2, ST_QUERYING = 3 };
enum { RX_IDLE = 0, RX_SUBSCRIBE_SELF = 1, RX_DYNAMIC = 2, RX_MANUAL = 3, RX_RESOLVE_FAIL = 5 };
enum { CL_NO_CONNECTION = 0, CL_CONNECTING = 1, CL_CONNECTED = 2 };
enum { CH_STATUS = 0, DIR_RX = 0 };
enum { FLAG_UP = 1, FLAG_STATIC = 2, MODE_SWITCHED = 1 };
enum { BROWSE_CONMON = 1, NODE_DEVICE = 0, NODE_UPDATED = 1, NODE_REMOVED = 2 };
enum { T_GPIO_STATUS = 1, T_IF_STATUS = 2, T_MANF_QUERY = 3, T_MANF_STATUS = 4, T_GPIO_QUERY = 0x11,
       T_IF_QUERY = 0x12, T_GPIO_CONTROL = 0x21, T_IF_CONTROL = 0x22, T_SYS_RESET = 0x23 };

#define NAMEMAX 32
#define MAXDEV 64
#define MAXCH 64
#define MAXFLOWS 32
#define MAXSLOTS 8
#define MAXBODY 1400
#define NIF 1
#define MAXGPIO 32
#define MAXIFCTL 8
#define GPIO_BITS 0xFFu
#define IF_SIZE 56
#define MAXASKED 8
#define RESTART 3.0

typedef void (*dr_response_fn)(void *device, void *request_id, int result);
typedef void (*conmon_response_fn)(void *client, void *request_id, int result);
typedef void (*state_fn)(void *client);
typedef void (*monitor_fn)(void *client, int type, int dir, void *head, void *body);
typedef struct { int type; void *device; } db_node_t;
typedef void (*node_fn)(void *browse, db_node_t *node, int change);
typedef struct { int32_t sec, usec; } tv32;

struct ifset { uint32_t flags; uint8_t ip[4], mask[4], dns[4], gw[4]; };
struct iface { struct ifset cur, reboot; int reboot_configured; };
struct rxsub { int subscribed; char dev[NAMEMAX], ch[NAMEMAX]; };
struct flow { int used, manual, nslots; uint16_t id; char name[NAMEMAX]; int slots[MAXSLOTS]; };

struct sim {
    int present, seen;
    double back;
    char key[NAMEMAX], name[NAMEMAX];
    uint8_t fip[4], mac[6], devid[8];
    char manufacturer[64], model[64], version[32];
    int vmaj, vmin, vbug, maxflows, nrx, ntx;
    char rx[MAXCH][NAMEMAX], tx[MAXCH][NAMEMAX];
    struct rxsub sub[MAXCH];
    struct flow flows[MAXFLOWS];
    struct iface ifc[NIF];
    uint32_t gpio_out;
    uint16_t seq;
};

struct devices { uint32_t request_limit, num_handles; };
struct handle;
struct chan { struct handle *h; int idx; };
struct flowh { struct handle *h; int slot; };
struct handle {
    struct handle *next;
    struct devices *devs;
    struct sim *sim;
    char name[NAMEMAX];
    int state, closed;
    struct chan rx[MAXCH], tx[MAXCH];
    void *rxp[MAXCH], *txp[MAXCH];
    struct flowh fl[MAXFLOWS];
};
struct txconfig { struct handle *h; uint16_t id; int nslots; int slots[MAXSLOTS]; char name[NAMEMAX]; };

struct reg { int type, dir; monitor_fn fn; };
struct client {
    struct client *next;
    int deleted, state;
    uint32_t request_limit;
    state_fn on_state;
    int nregs;
    struct reg regs[8];
};
struct client_config { char name[128]; };

struct bnode { char name[NAMEMAX]; uint8_t iid[10]; int types; };
struct browse {
    struct browse *next;
    int started, deleted;
    node_fn on_node;
    char reported[MAXDEV][NAMEMAX];
};

struct head { uint8_t iid[10]; uint16_t seq, cls, size; char vendor[10]; };

enum { EV_DR, EV_CONMON, EV_STATE, EV_MSG, EV_NODE };
enum { ACT_NONE, ACT_CAPS, ACT_FRESH };
struct event {
    struct event *next;
    int kind, act, status;
    void *fn, *obj;
    intptr_t req;
    struct head head;
    uint8_t body[MAXBODY];
    struct bnode node;
    db_node_t dbnode;
};

struct dapi { int runtime; };

static pthread_mutex_t mx;
static struct sim sims[MAXDEV];
static int nsims;
static double last_load = -10;
static struct handle *handles;
static struct client *clients;
static struct browse *browses;
static struct event *ev_head, *ev_tail;
static intptr_t next_request = 1;
static int dapi_count;
static const char audinate_vendor[9] = "Audinate";

static struct { pthread_t th; int fd, running, stop, nasked; struct sockaddr_in asked[MAXASKED]; } md = { .fd = -1 };

__attribute__((constructor)) static void init_lock(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mx, &a);
}
static void lock(void) { pthread_mutex_lock(&mx); }
static void unlock(void) { pthread_mutex_unlock(&mx); }

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void copystr(char *dst, const char *src, size_t n)
{
    size_t l = src ? strnlen(src, n - 1) : 0;
    memcpy(dst, src ? src : "", l);
    dst[l] = 0;
}

static void put16(uint8_t *p, unsigned v) { p[0] = (uint8_t)(v >> 8); p[1] = (uint8_t)v; }
static void put32(uint8_t *p, uint32_t v) { put16(p, v >> 16); put16(p + 2, v & 0xFFFF); }
static unsigned get16(const uint8_t *p) { return (unsigned)p[0] << 8 | p[1]; }
static uint32_t get32(const uint8_t *p) { return (uint32_t)get16(p) << 16 | get16(p + 2); }
static uint32_t raw32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return v; }

/* ---- device file ---- */

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static int split_list(char *v, char out[][NAMEMAX])
{
    int n = 0;
    for (char *save = NULL, *t = strtok_r(v, ",", &save); t && n < MAXCH; t = strtok_r(NULL, ",", &save)) {
        t = trim(t);
        if (*t) copystr(out[n++], t, NAMEMAX);
    }
    return n;
}

static void default_iface(struct sim *s, struct ifset *i)
{
    static const uint8_t mask[4] = { 255, 255, 255, 0 };
    memset(i, 0, sizeof *i);
    i->flags = FLAG_UP;
    memcpy(i->ip, s->fip, 4);
    memcpy(i->mask, mask, 4);
}

static void factory_settings(struct sim *s)
{
    copystr(s->name, s->key, NAMEMAX);
    for (int i = 0; i < NIF; i++) {
        default_iface(s, &s->ifc[i].cur);
        memset(&s->ifc[i].reboot, 0, sizeof s->ifc[i].reboot);
        s->ifc[i].reboot_configured = 0;
    }
    memset(s->flows, 0, sizeof s->flows);
    for (int i = 0; i < MAXCH; i++) s->sub[i] = (struct rxsub){ 0 };
    s->gpio_out = 0;
}

static struct sim *find_key(const char *key)
{
    for (int i = 0; i < nsims; i++)
        if (!strcasecmp(sims[i].key, key)) return &sims[i];
    return NULL;
}

static struct sim *find_name(const char *name)
{
    for (int i = 0; i < nsims; i++)
        if (sims[i].present && !strcasecmp(sims[i].name, name)) return &sims[i];
    return NULL;
}

static void parse_line(char *line)
{
    struct sim t = { .maxflows = 8, .vmaj = 1 };
    char *hash = strchr(line, '#');
    if (hash) *hash = 0;
    copystr(t.version, "1.0.0", sizeof t.version);
    for (char *save = NULL, *kv = strtok_r(line, ";", &save); kv; kv = strtok_r(NULL, ";", &save)) {
        char *eq = strchr(kv, '=');
        if (!eq) continue;
        *eq = 0;
        char *k = trim(kv), *v = trim(eq + 1);
        unsigned m[6];
        if (!strcmp(k, "name")) copystr(t.key, v, NAMEMAX);
        else if (!strcmp(k, "ip")) inet_pton(AF_INET, v, t.fip);
        else if (!strcmp(k, "mac") && sscanf(v, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6)
            for (int i = 0; i < 6; i++) t.mac[i] = (uint8_t)m[i];
        else if (!strcmp(k, "tx")) t.ntx = split_list(v, t.tx);
        else if (!strcmp(k, "rx")) t.nrx = split_list(v, t.rx);
        else if (!strcmp(k, "manufacturer")) copystr(t.manufacturer, v, sizeof t.manufacturer);
        else if (!strcmp(k, "model")) copystr(t.model, v, sizeof t.model);
        else if (!strcmp(k, "version")) {
            copystr(t.version, v, sizeof t.version);
            sscanf(v, "%d.%d.%d", &t.vmaj, &t.vmin, &t.vbug);
        } else if (!strcmp(k, "flows")) t.maxflows = atoi(v) < 1 ? 1 : atoi(v) > MAXFLOWS ? MAXFLOWS : atoi(v);
    }
    if (!t.key[0]) return;
    struct sim *s = find_key(t.key);
    int fresh = !s;
    if (fresh) {
        if (nsims == MAXDEV) return;
        s = &sims[nsims++];
        memset(s, 0, sizeof *s);
        copystr(s->key, t.key, NAMEMAX);
    }
    s->seen = 1;
    memcpy(s->fip, t.fip, 4);
    memcpy(s->mac, t.mac, 6);
    uint8_t id[8] = { t.mac[0], t.mac[1], t.mac[2], 0xff, 0xfe, t.mac[3], t.mac[4], t.mac[5] };
    memcpy(s->devid, id, 8);
    memcpy(s->manufacturer, t.manufacturer, sizeof t.manufacturer);
    memcpy(s->model, t.model, sizeof t.model);
    memcpy(s->version, t.version, sizeof t.version);
    s->vmaj = t.vmaj, s->vmin = t.vmin, s->vbug = t.vbug, s->maxflows = t.maxflows;
    s->nrx = t.nrx, s->ntx = t.ntx;
    memcpy(s->rx, t.rx, sizeof t.rx);
    memcpy(s->tx, t.tx, sizeof t.tx);
    if (fresh) factory_settings(s);
    for (int i = 0; i < NIF; i++)
        if (!(s->ifc[i].cur.flags & FLAG_STATIC)) memcpy(s->ifc[i].cur.ip, s->fip, 4);
}

/* Re-reads the device file, at most once a second unless forced. Caller holds the lock. */
static void load_file(int force)
{
    double t = now();
    if (!force && t - last_load < 1.0) return;
    last_load = t;
    const char *path = getenv("Dante__DeviceFile");
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    if (path && *path && !f) return;
    for (int i = 0; i < nsims; i++) sims[i].seen = 0;
    char line[4096];
    while (f && fgets(line, sizeof line, f)) parse_line(line);
    if (f) fclose(f);
    for (int i = 0; i < nsims; i++) sims[i].present = sims[i].seen && !sims[i].back;
}

/* ---- events ---- */

static struct event *queue(int kind, void *fn, void *obj, intptr_t req, int status)
{
    struct event *e = calloc(1, sizeof *e);
    if (!e) return NULL;
    e->kind = kind, e->fn = fn, e->obj = obj, e->req = req, e->status = status;
    if (ev_tail) ev_tail->next = e; else ev_head = e;
    ev_tail = e;
    return e;
}

static intptr_t new_request(void **out)
{
    intptr_t id = next_request++;
    if (out) *out = (void *)id;
    return id;
}

/* ---- conmon bodies ---- */

static void put_head(uint8_t *b, int type, uint32_t delay)
{
    put16(b, 1);
    put16(b + 2, (unsigned)type);
    put32(b + 4, delay);
}

static int gpio_status_body(struct sim *s, uint8_t *b)
{
    put_head(b, T_GPIO_STATUS, 0);
    put16(b + 8, 1);
    uint32_t v[5] = { GPIO_BITS, GPIO_BITS, 0, GPIO_BITS, s->gpio_out };
    for (int i = 0; i < 5; i++) put32(b + 12 + 4 * i, v[i]);
    return 32;
}

static void put_ifset(uint8_t *p, const struct ifset *i)
{
    put32(p, i->flags);
    memcpy(p + 4, i->ip, 4);
    memcpy(p + 8, i->mask, 4);
    memcpy(p + 12, i->dns, 4);
    memcpy(p + 16, i->gw, 4);
}

static int interface_status_body(struct sim *s, uint8_t *b)
{
    put_head(b, T_IF_STATUS, 0);
    put16(b + 8, NIF);
    put16(b + 10, MODE_SWITCHED);
    put32(b + 12, 0);
    for (int i = 0; i < NIF; i++) {
        uint8_t *p = b + 16 + IF_SIZE * i;
        memcpy(p, s->mac, 6);
        p[5] = (uint8_t)(p[5] + i);
        put32(p + 8, 1000);
        put_ifset(p + 12, &s->ifc[i].cur);
        put32(p + 32, (uint32_t)s->ifc[i].reboot_configured);
        put_ifset(p + 36, &s->ifc[i].reboot);
    }
    return 16 + IF_SIZE * NIF;
}

static int manf_status_body(struct sim *s, uint8_t *b)
{
    put_head(b, T_MANF_STATUS, 0);
    copystr((char *)b + 8, s->manufacturer, 9);
    copystr((char *)b + 24, s->manufacturer, 64);
    memcpy(b + 88, s->model, strnlen(s->model, 8));
    copystr((char *)b + 96, s->model, 64);
    put32(b + 160, (uint32_t)(s->vmaj & 0xFF) << 24 | (uint32_t)(s->vmin & 0xFF) << 16 | (s->vbug & 0xFFFF));
    memcpy(b + 164, s->devid, 8);
    put32(b + 172, 1);
    copystr((char *)b + 176, s->version, 32);
    for (int off = 208; off <= 216; off += 8) {
        b[off] = (uint8_t)s->vmaj;
        b[off + 1] = (uint8_t)s->vmin;
        put16(b + off + 2, (unsigned)s->vbug);
        put32(b + off + 4, 1);
    }
    return 224;
}

static void soft_reset(struct sim *s)
{
    for (int i = 0; i < NIF; i++) {
        struct iface *f = &s->ifc[i];
        if (!f->reboot_configured) continue;
        if (f->reboot.flags & FLAG_STATIC) f->cur = f->reboot;
        else default_iface(s, &f->cur);
        f->reboot_configured = 0;
        memset(&f->reboot, 0, sizeof f->reboot);
    }
}

/* The simulated device handles a conmon body and queues its reply. Caller holds the lock. */
static void device_receive(struct sim *s, uint16_t cls, const char *vendor, const uint8_t *b, unsigned size)
{
    if (size < 4) return;
    int type = (int)get16(b + 2), reply = 0;
    switch (type) {
    case T_GPIO_CONTROL:
        if (size >= 12 && get16(b + 8) == 1)
            for (unsigned i = 0; i < get16(b + 10) && 12 + 8 * i + 8 <= size; i++) {
                uint32_t m = get32(b + 12 + 8 * i) & GPIO_BITS, v = get32(b + 16 + 8 * i);
                s->gpio_out = (s->gpio_out & ~m) | (v & m);
            }
        /* fall through */
    case T_GPIO_QUERY:
        reply = T_GPIO_STATUS;
        break;
    case T_IF_CONTROL:
        for (unsigned i = 0; size >= 12 && i < get16(b + 8) && 12 + 20 * i + 20 <= size; i++) {
            const uint8_t *e = b + 12 + 20 * i;
            unsigned idx = get16(e), mode = get16(e + 2);
            if (idx >= NIF || (mode != 1 && mode != 2)) continue;
            struct ifset *r = &s->ifc[idx].reboot;
            memset(r, 0, sizeof *r);
            r->flags = FLAG_UP | (mode == 1 ? FLAG_STATIC : 0);
            if (mode == 1) {
                memcpy(r->ip, e + 4, 4);
                memcpy(r->mask, e + 8, 4);
                memcpy(r->dns, e + 12, 4);
                memcpy(r->gw, e + 16, 4);
            }
            s->ifc[idx].reboot_configured = 1;
        }
        /* fall through */
    case T_IF_QUERY:
        reply = T_IF_STATUS;
        break;
    case T_SYS_RESET:
        if (size >= 10 && get16(b + 8) == 1) factory_settings(s);
        else soft_reset(s);
        s->present = 0, s->back = now() + RESTART;
        reply = T_IF_STATUS;
        break;
    case T_MANF_QUERY:
        reply = T_MANF_STATUS;
        break;
    }
    if (!reply) return;
    struct event *e = queue(EV_MSG, NULL, NULL, 0, 0);
    if (!e) return;
    int n = reply == T_GPIO_STATUS ? gpio_status_body(s, e->body)
          : reply == T_IF_STATUS ? interface_status_body(s, e->body) : manf_status_body(s, e->body);
    memcpy(e->head.iid, s->devid, 8);
    e->head.seq = ++s->seq;
    e->head.cls = cls;
    e->head.size = (uint16_t)n;
    memcpy(e->head.vendor, vendor ? vendor : audinate_vendor, 8);
}

/* ---- processing ---- */

static int rx_status(struct sim *s, struct rxsub *r)
{
    if (!r->subscribed) return RX_IDLE;
    struct sim *t = find_name(r->dev);
    if (!t) return RX_RESOLVE_FAIL;
    for (int i = 0; i < t->ntx; i++) {
        if (strcasecmp(t->tx[i], r->ch)) continue;
        if (t == s) return RX_SUBSCRIBE_SELF;
        for (int f = 0; f < MAXFLOWS; f++)          /* carried by a manual tx flow: MANUAL */
            for (int k = 0; t->flows[f].used && t->flows[f].manual && k < t->flows[f].nslots; k++)
                if (t->flows[f].slots[k] == i) return RX_MANUAL;
        return RX_DYNAMIC;
    }
    return RX_RESOLVE_FAIL;
}

static void browse_diff(struct browse *b)
{
    for (int i = 0; i < nsims; i++) {
        struct sim *s = &sims[i];
        char *rep = b->reported[i];
        int changed = s->present && strcmp(rep, s->name);
        if (rep[0] && (changed || !s->present)) {
            struct event *e = queue(EV_NODE, (void *)b->on_node, b, 0, NODE_REMOVED);
            if (e) copystr(e->node.name, rep, NAMEMAX), memcpy(e->node.iid, s->devid, 8);
            rep[0] = 0;
        }
        if (changed) {
            struct event *e = queue(EV_NODE, (void *)b->on_node, b, 0, NODE_UPDATED);
            if (e) copystr(e->node.name, s->name, NAMEMAX), memcpy(e->node.iid, s->devid, 8);
            copystr(rep, s->name, NAMEMAX);
        }
    }
}

static void announce(struct sim *s);

static int tick(void)
{
    lock();
    load_file(0);
    for (int i = 0; i < nsims; i++)
        if (sims[i].back && now() >= sims[i].back) {
            sims[i].back = 0, sims[i].present = sims[i].seen;
            if (sims[i].present) announce(&sims[i]);
        }
    for (struct handle *h = handles; h; h = h->next)
        if (!h->closed && !h->sim && (h->sim = find_name(h->name)) != NULL) h->state = ST_RESOLVED;
    for (struct browse *b = browses; b; b = b->next)
        if (b->started && !b->deleted && b->on_node) browse_diff(b);
    struct event *list = ev_head;
    ev_head = ev_tail = NULL;
    for (struct event *e = list; e; e = e->next) {
        struct handle *h = e->obj;
        if (e->act == ACT_CAPS) {
            int ok = h->sim && h->sim->present;
            e->status = ok ? AUD_SUCCESS : AUD_ERR_NOTFOUND;
            h->state = ok ? ST_ACTIVE : h->sim ? ST_RESOLVED : ST_RESOLVING;
        } else if (e->act == ACT_FRESH) {
            e->status = h->sim && h->sim->present ? AUD_SUCCESS : AUD_ERR_NOTFOUND;
        } else if (e->kind == EV_STATE) {
            ((struct client *)e->obj)->state = CL_CONNECTED;
        }
    }
    unlock();
    while (list) {
        struct event *e = list;
        list = e->next;
        if (e->kind == EV_DR && e->fn) ((dr_response_fn)e->fn)(e->obj, (void *)e->req, e->status);
        else if (e->kind == EV_CONMON && e->fn) ((conmon_response_fn)e->fn)(e->obj, (void *)e->req, e->status);
        else if (e->kind == EV_STATE && e->fn) ((state_fn)e->fn)(e->obj);
        else if (e->kind == EV_NODE && e->fn) {
            e->node.types = BROWSE_CONMON;
            e->dbnode.type = NODE_DEVICE;
            e->dbnode.device = &e->node;
            ((node_fn)e->fn)(e->obj, &e->dbnode, e->status);
        } else if (e->kind == EV_MSG) {
            struct { struct client *c; monitor_fn fn; } t[32];
            int n = 0;
            lock();
            for (struct client *c = clients; c; c = c->next)
                for (int i = 0; !c->deleted && i < c->nregs && n < 32; i++)
                    if (c->regs[i].type == CH_STATUS && c->regs[i].dir == DIR_RX && c->regs[i].fn)
                        t[n].c = c, t[n++].fn = c->regs[i].fn;
            unlock();
            for (int i = 0; i < n; i++) t[i].fn(t[i].c, CH_STATUS, DIR_RX, &e->head, e->body);
        }
        free(e);
    }
    return AUD_SUCCESS;
}

/* ---- mDNS responder ---- */

static int read_name(const uint8_t *b, int len, int pos, char *out, int outsz)
{
    int end = -1, o = 0, hops = 0;
    out[0] = 0;
    while (pos < len) {
        int l = b[pos];
        if (l == 0) return end < 0 ? pos + 1 : end;
        if ((l & 0xC0) == 0xC0) {
            if (pos + 1 >= len || ++hops > 16) return -1;
            if (end < 0) end = pos + 2;
            pos = (l & 0x3F) << 8 | b[pos + 1];
            continue;
        }
        if (pos + 1 + l > len || o + l + 2 > outsz) return -1;
        if (o) out[o++] = '.';
        memcpy(out + o, b + pos + 1, (size_t)l);
        o += l;
        out[o] = 0;
        pos += 1 + l;
    }
    return -1;
}

static int put_name(uint8_t *p, const char *name)
{
    int n = 0;
    while (*name) {
        const char *dot = strchr(name, '.');
        int l = dot ? (int)(dot - name) : (int)strlen(name);
        if (l > 63) l = 63;
        p[n++] = (uint8_t)l;
        memcpy(p + n, name, (size_t)l);
        n += l;
        name += l + (dot ? 1 : 0);
        if (!dot) break;
    }
    p[n++] = 0;
    return n;
}

static const char *service = "_netaudio-arc._udp.local";

/* Sends the device's response to a query (id) to one address. Caller holds the lock. */
static void respond(struct sim *s, unsigned id, const struct sockaddr_in *to)
{
    uint8_t out[600];
    char target[128], host[64];
    snprintf(target, sizeof target, "%.31s.%s", s->name, service);
    snprintf(host, sizeof host, "%.31s.local", s->name);
    memset(out, 0, 12);
    put16(out, id);
    put16(out + 2, 0x8400);
    put16(out + 6, 1);
    put16(out + 10, 1);
    int p = 12;
    p += put_name(out + p, service);
    put16(out + p, 12), put16(out + p + 2, 1), put32(out + p + 4, 4500);
    int rd = put_name(out + p + 10, target);
    put16(out + p + 8, (unsigned)rd);
    p += 10 + rd;
    p += put_name(out + p, host);
    put16(out + p, 1), put16(out + p + 2, 0x8001), put32(out + p + 4, 120), put16(out + p + 8, 4);
    memcpy(out + p + 10, s->ifc[0].cur.ip, 4);
    p += 14;
    sendto(md.fd, out, (size_t)p, 0, (const struct sockaddr *)to, sizeof *to);
}

/* The device announces itself, unasked, to every address that has queried. Caller holds the lock. */
static void announce(struct sim *s)
{
    for (int i = 0; i < md.nasked; i++) respond(s, 0, &md.asked[i]);
}

static void *mdns_main(void *arg)
{
    (void)arg;
    uint8_t buf[1500];
    while (!__atomic_load_n(&md.stop, __ATOMIC_SEQ_CST)) {
        struct sockaddr_in from;
        socklen_t fl = sizeof from;
        int n = (int)recvfrom(md.fd, buf, sizeof buf, 0, (struct sockaddr *)&from, &fl);
        if (n < 12 || (buf[2] & 0x80)) continue;
        int pos = 12, want = 0;
        char q[256];
        for (unsigned i = 0; i < get16(buf + 4) && pos > 0 && pos + 4 <= n; i++) {
            pos = read_name(buf, n, pos, q, sizeof q);
            if (pos < 0 || pos + 4 > n) break;
            unsigned qt = get16(buf + pos);
            if (!strcasecmp(q, service) && (qt == 12 || qt == 255)) want = 1;
            pos += 4;
        }
        if (!want) continue;
        lock();
        load_file(0);
        int a = 0;
        while (a < md.nasked && memcmp(&md.asked[a], &from, sizeof from)) a++;
        if (a == md.nasked && a < MAXASKED) md.asked[md.nasked++] = from;
        for (int i = 0; i < nsims; i++)
            if (sims[i].present) respond(&sims[i], get16(buf), &from);
        unlock();
    }
    return NULL;
}

static int mdns_start(void)
{
    const char *ep = getenv("Dante__MdnsEndpoint");
    if (md.running || !ep || !*ep) return AUD_SUCCESS;
    char host[64];
    copystr(host, ep, sizeof host);
    char *colon = strrchr(host, ':');
    struct sockaddr_in a = { .sin_family = AF_INET };
    if (!colon) return AUD_ERR_INVALIDPARAMETER;
    *colon = 0;
    a.sin_port = htons((uint16_t)atoi(colon + 1));
    if (inet_pton(AF_INET, host, &a.sin_addr) != 1) return AUD_ERR_INVALIDPARAMETER;
    int fd = socket(AF_INET, SOCK_DGRAM, 0), one = 1;
    struct timeval tv = { 0, 200000 };
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    if (fd < 0 || bind(fd, (struct sockaddr *)&a, sizeof a) < 0) {
        if (fd >= 0) close(fd);
        return AUD_ERR_ADDRINUSE;
    }
    md.fd = fd, md.stop = 0;
    if (pthread_create(&md.th, NULL, mdns_main, NULL)) {
        close(fd);
        return AUD_ERR_INVALIDSTATE;
    }
    md.running = 1;
    return AUD_SUCCESS;
}

/* ---- dapi / runtime ---- */

int _dapi_new(void **pdapi)
{
    lock();
    load_file(1);
    int r = mdns_start();
    struct dapi *d = r ? NULL : calloc(1, sizeof *d);
    if (d) dapi_count++;
    unlock();
    *pdapi = d;
    return r;
}

void _dapi_delete(void *dapi)
{
    if (!dapi) return;
    lock();
    int last = --dapi_count == 0 && md.running;
    if (last) md.running = 0;
    unlock();
    if (last) {
        __atomic_store_n(&md.stop, 1, __ATOMIC_SEQ_CST);
        pthread_join(md.th, NULL);
        close(md.fd);
        md.fd = -1;
    }
    free(dapi);
}

void *_dapi_get_runtime(void *dapi) { return dapi ? &((struct dapi *)dapi)->runtime : NULL; }

int _dante_runtime_process(void *runtime) { (void)runtime; return tick(); }

/* ---- routing: devices ---- */

int _dr_devices_new_dapi(void *dapi, void **devices_ptr)
{
    (void)dapi;
    struct devices *d = calloc(1, sizeof *d);
    if (!d) return 6;
    d->request_limit = 128, d->num_handles = 1000;
    *devices_ptr = d;
    return AUD_SUCCESS;
}

uint32_t _dr_devices_set_request_limit(void *devices, uint32_t new_limit)
{
    struct devices *d = devices;
    lock();
    uint32_t old = d->request_limit;
    d->request_limit = new_limit;
    unlock();
    return old;
}

int _dr_devices_set_num_handles(void *devices, uint32_t n)
{
    lock();
    ((struct devices *)devices)->num_handles = n;
    unlock();
    return AUD_SUCCESS;
}

int _dr_devices_delete(void *devices)
{
    lock();
    for (struct handle *h = handles; h; h = h->next)
        if (h->devs == devices) h->closed = 1;
    unlock();
    return AUD_SUCCESS;
}

int _dr_device_open_remote(void *devices, const char *name, void **device_ptr)
{
    struct devices *d = devices;
    *device_ptr = NULL;
    if (!name || !*name) return AUD_ERR_INVALIDPARAMETER;
    lock();
    load_file(0);
    uint32_t open = 0;
    for (struct handle *h = handles; h; h = h->next) open += h->devs == d && !h->closed;
    struct handle *h = open >= d->num_handles ? NULL : calloc(1, sizeof *h);
    if (h) {
        h->devs = d;
        copystr(h->name, name, NAMEMAX);
        for (int i = 0; i < MAXCH; i++) {
            h->rx[i] = (struct chan){ h, i }, h->tx[i] = (struct chan){ h, i };
            h->rxp[i] = &h->rx[i], h->txp[i] = &h->tx[i];
        }
        for (int i = 0; i < MAXFLOWS; i++) h->fl[i] = (struct flowh){ h, i };
        h->sim = find_name(name);
        h->state = h->sim ? ST_RESOLVED : ST_RESOLVING;
        h->next = handles;
        handles = h;
    }
    unlock();
    *device_ptr = h;
    return h ? AUD_SUCCESS : DR_ERR_NO_MORE_HANDLES;
}

int _dr_device_get_state(void *device)
{
    if (!device) return ST_RESOLVED;    /* a closed (zeroed) handle: its next request fails with DR_ERR_INVALID_HANDLE */
    lock();
    int s = ((struct handle *)device)->state;
    unlock();
    return s;
}

void _dr_device_close(void *device)
{
    lock();
    if (device) ((struct handle *)device)->closed = 1;
    unlock();
}

static int valid_name(const char *n)
{
    size_t l = n ? strlen(n) : 0;
    if (l < 1 || l >= NAMEMAX || n[0] == '-') return 0;
    for (size_t i = 0; i < l; i++)
        if (!isalnum((unsigned char)n[i]) && n[i] != '-') return 0;
    return 1;
}

int _dr_device_close_rename(void *device, const char *new_name)
{
    struct handle *h = device;
    int r = AUD_SUCCESS;
    lock();
    struct sim *other = valid_name(new_name) ? find_name(new_name) : NULL;
    if (!valid_name(new_name) || (other && other != h->sim)) r = AUD_ERR_INVALIDPARAMETER;
    else if (!h->sim) r = AUD_ERR_INVALIDSTATE;
    else {
        copystr(h->sim->name, new_name, NAMEMAX);
        h->closed = 1;
        announce(h->sim);
    }
    unlock();
    return r;
}

static int device_request(void *device, dr_response_fn fn, void **request_id, int act)
{
    if (!device) return DR_ERR_INVALID_HANDLE;
    lock();
    struct handle *h = device;
    struct event *e = queue(EV_DR, (void *)fn, h, new_request(request_id), AUD_SUCCESS);
    if (e) e->act = act;
    if (act == ACT_CAPS && h->sim) h->state = ST_QUERYING;
    unlock();
    return AUD_SUCCESS;
}

int _dr_device_query_capabilities(void *device, dr_response_fn fn, void **request_id)
{
    return device_request(device, fn, request_id, ACT_CAPS);
}

/* Channels and flows are read from the simulated device when asked, so every component is always fresh. */
int _dr_device_update_component(void *device, dr_response_fn fn, void **request_id, int component)
{
    (void)component;
    return device_request(device, fn, request_id, ACT_FRESH);
}

void _dr_device_mark_component_stale(void *device, int component) { (void)device, (void)component; }

static int get_channels(void *device, uint16_t *num, void **channels, int tx)
{
    struct handle *h = device;
    if (!h) return DR_ERR_INVALID_HANDLE;
    lock();
    int ok = h->sim != NULL;
    *num = ok ? (uint16_t)(tx ? h->sim->ntx : h->sim->nrx) : 0;
    *channels = ok ? (tx ? (void *)h->txp : (void *)h->rxp) : NULL;
    unlock();
    return ok ? AUD_SUCCESS : AUD_ERR_INVALIDSTATE;
}

int _dr_device_get_rxchannels(void *device, uint16_t *num, void **channels) { return get_channels(device, num, channels, 0); }
int _dr_device_get_txchannels(void *device, uint16_t *num, void **channels) { return get_channels(device, num, channels, 1); }

static const char *channel_name(struct chan *c, int tx)
{
    lock();
    struct sim *s = c->h->sim;
    const char *n = s && c->idx < (tx ? s->ntx : s->nrx) ? (tx ? s->tx : s->rx)[c->idx] : NULL;
    unlock();
    return n;
}

const char *_dr_rxchannel_get_name(void *rx) { return channel_name(rx, 0); }
const char *_dr_txchannel_get_canonical_name(void *tx) { return channel_name(tx, 1); }

int _dr_rxchannel_get_status(void *rx)
{
    struct chan *c = rx;
    lock();
    int s = c->h->sim ? rx_status(c->h->sim, &c->h->sim->sub[c->idx]) : RX_IDLE;
    unlock();
    return s;
}

int _dr_rxchannel_subscribe(void *rx, dr_response_fn fn, void **request_id, const char *device, const char *channel)
{
    struct chan *c = rx;
    lock();
    if (c->h->sim) {
        struct rxsub *r = &c->h->sim->sub[c->idx];
        r->subscribed = device && *device && channel && *channel;
        copystr(r->dev, r->subscribed ? device : "", NAMEMAX);
        copystr(r->ch, r->subscribed ? channel : "", NAMEMAX);
    }
    queue(EV_DR, (void *)fn, c->h, new_request(request_id), c->h->sim ? AUD_SUCCESS : AUD_ERR_INVALIDSTATE);
    unlock();
    return AUD_SUCCESS;
}

int _dr_rxchannel_unsubscribe(void *rx, dr_response_fn fn, void **request_id)
{
    return _dr_rxchannel_subscribe(rx, fn, request_id, NULL, NULL);
}

/* ---- routing: tx flows ---- */

int _dr_device_max_txflows(void *device, uint16_t *max_flows)
{
    struct handle *h = device;
    if (!h) return DR_ERR_INVALID_HANDLE;
    lock();
    *max_flows = h->sim ? (uint16_t)h->sim->maxflows : 0;
    unlock();
    return h->sim ? AUD_SUCCESS : AUD_ERR_INVALIDSTATE;
}

uint16_t _dr_device_num_txflows(void *device)
{
    struct handle *h = device;
    uint16_t n = 0;
    if (!h) return 0;
    lock();
    for (int i = 0; h->sim && i < MAXFLOWS; i++) n += h->sim->flows[i].used != 0;
    unlock();
    return n;
}

int _dr_device_txflow_at_index(void *device, uint16_t index, void **flow_ptr)
{
    struct handle *h = device;
    *flow_ptr = NULL;
    if (!h) return DR_ERR_INVALID_HANDLE;
    lock();
    for (int i = 0, n = 0; h->sim && i < MAXFLOWS; i++)
        if (h->sim->flows[i].used && n++ == index) {
            *flow_ptr = &h->fl[i];
            break;
        }
    unlock();
    return *flow_ptr ? AUD_SUCCESS : AUD_ERR_NOTFOUND;
}

/* Returns the flow behind a flow handle, or NULL; caller holds the lock. */
static struct flow *flow_of(void *flow)
{
    struct flowh *f = flow;
    struct flow *fl = f && f->h->sim ? &f->h->sim->flows[f->slot] : NULL;
    return fl && fl->used ? fl : NULL;
}

int _dr_txflow_get_id(void *flow, uint16_t *id)
{
    lock();
    struct flow *f = flow_of(flow);
    if (f) *id = f->id;
    unlock();
    return f ? AUD_SUCCESS : DR_ERR_INVALID_HANDLE;
}

int _dr_txflow_get_name(void *flow, const char **name)
{
    lock();
    struct flow *f = flow_of(flow);
    if (f) *name = f->name;
    unlock();
    return f ? AUD_SUCCESS : DR_ERR_INVALID_HANDLE;
}

int _dr_txflow_num_slots(void *flow, uint16_t *num_slots)
{
    lock();
    struct flow *f = flow_of(flow);
    if (f) *num_slots = (uint16_t)f->nslots;
    unlock();
    return f ? AUD_SUCCESS : DR_ERR_INVALID_HANDLE;
}

int _dr_txflow_is_manual(void *flow, uint32_t *manual)
{
    lock();
    struct flow *f = flow_of(flow);
    if (f) *manual = (uint32_t)f->manual;
    unlock();
    return f ? AUD_SUCCESS : DR_ERR_INVALID_HANDLE;
}

int _dr_txflow_channel_at_slot(void *flow, uint16_t slot, void **channel)
{
    lock();
    struct flow *f = flow_of(flow);
    int r = !f ? DR_ERR_INVALID_HANDLE : slot >= f->nslots ? AUD_ERR_RANGE : AUD_SUCCESS;
    if (!r) *channel = f->slots[slot] < 0 ? NULL : &((struct flowh *)flow)->h->tx[f->slots[slot]];
    unlock();
    return r;
}

int _dr_txflow_release(void **flow_ptr)
{
    if (flow_ptr) *flow_ptr = NULL;
    return AUD_SUCCESS;
}

int _dr_txflow_config_new(void *device, uint16_t id, uint16_t num_slots, void **config_ptr)
{
    *config_ptr = NULL;
    if (num_slots < 1 || num_slots > MAXSLOTS) return AUD_ERR_RANGE;
    struct txconfig *c = calloc(1, sizeof *c);
    if (!c) return 6;
    c->h = device, c->id = id, c->nslots = num_slots;
    for (int i = 0; i < MAXSLOTS; i++) c->slots[i] = -1;
    *config_ptr = c;
    return AUD_SUCCESS;
}

int _dr_txflow_config_add_channel(void *config, void *channel, uint16_t slot)
{
    struct txconfig *c = config;
    struct chan *ch = channel;
    if (!ch || ch->h != c->h) return AUD_ERR_INVALIDPARAMETER;
    if (slot >= c->nslots) return AUD_ERR_RANGE;
    c->slots[slot] = ch->idx;
    return AUD_SUCCESS;
}

int _dr_txflow_config_set_name(void *config, const char *name)
{
    copystr(((struct txconfig *)config)->name, name, NAMEMAX);
    return AUD_SUCCESS;
}

int _dr_txflow_config_commit(void *config, dr_response_fn fn, void **request_id)
{
    struct txconfig *c = config;
    int status = AUD_SUCCESS;
    lock();
    struct sim *s = c->h->sim;
    struct flow *f = NULL;
    uint16_t id = c->id;
    for (int i = 0; s && id && i < MAXFLOWS && !f; i++)
        if (s->flows[i].used && s->flows[i].id == id) f = &s->flows[i];
    if (!s) status = AUD_ERR_INVALIDSTATE;
    else if (!f) {
        int used = 0;
        for (int i = 0; i < MAXFLOWS; i++) used += s->flows[i].used != 0;
        for (int i = 0; i < MAXFLOWS && !f && used < s->maxflows; i++)
            if (!s->flows[i].used) f = &s->flows[i];
        for (int taken = 1; f && !id && taken;) {
            id++, taken = 0;
            for (int i = 0; i < MAXFLOWS; i++) taken |= s->flows[i].used && s->flows[i].id == id;
        }
        if (!f) status = AUD_ERR_RANGE;
    }
    if (f) {
        char old[NAMEMAX];
        copystr(old, f->used ? f->name : "", NAMEMAX);
        f->used = 1, f->manual = 1, f->id = id, f->nslots = c->nslots;
        memcpy(f->slots, c->slots, sizeof f->slots);
        if (c->name[0]) copystr(f->name, c->name, NAMEMAX);
        else if (old[0]) copystr(f->name, old, NAMEMAX);
        else snprintf(f->name, NAMEMAX, "flow-%u", (unsigned)id);
    }
    queue(EV_DR, (void *)fn, c->h, new_request(request_id), status);
    unlock();
    free(c);
    return AUD_SUCCESS;
}

int _dr_txflow_delete(void **flow_ptr, dr_response_fn fn, void **request_id)
{
    struct flowh *fh = *flow_ptr;
    lock();
    struct flow *f = flow_of(fh);
    if (f) memset(f, 0, sizeof *f);
    queue(EV_DR, (void *)fn, fh ? fh->h : NULL, new_request(request_id), f ? AUD_SUCCESS : AUD_ERR_NOTFOUND);
    unlock();
    *flow_ptr = NULL;
    return AUD_SUCCESS;
}

/* ---- conmon client ---- */

void *_conmon_client_config_new(const char *client_name)
{
    struct client_config *c = calloc(1, sizeof *c);
    if (c) copystr(c->name, client_name, sizeof c->name);
    return c;
}

void _conmon_client_config_delete(void *config) { free(config); }

int _conmon_client_new_dapi(void *dapi, void *config, void **client)
{
    (void)dapi, (void)config;
    struct client *c = calloc(1, sizeof *c);
    if (!c) return 6;
    c->request_limit = 128;
    lock();
    c->next = clients;
    clients = c;
    unlock();
    *client = c;
    return AUD_SUCCESS;
}

int _conmon_client_delete(void *client)
{
    lock();
    ((struct client *)client)->deleted = 1;
    unlock();
    return AUD_SUCCESS;
}

uint32_t _conmon_client_set_request_limit(void *client, uint32_t new_limit)
{
    struct client *c = client;
    lock();
    uint32_t old = c->request_limit;
    c->request_limit = new_limit;
    unlock();
    return old;
}

void _conmon_client_set_connection_state_changed_callback(void *client, state_fn fn)
{
    lock();
    ((struct client *)client)->on_state = fn;
    unlock();
}

int _conmon_client_auto_connect(void *client)
{
    struct client *c = client;
    lock();
    if (c->state != CL_CONNECTED) {
        c->state = CL_CONNECTING;
        queue(EV_STATE, (void *)c->on_state, c, 0, 0);
    }
    unlock();
    return AUD_SUCCESS;
}

int _conmon_client_state(void *client)
{
    lock();
    int s = ((struct client *)client)->state;
    unlock();
    return s;
}

int _conmon_client_register_monitoring_messages(void *client, conmon_response_fn result_fn, void **request_id,
                                                int channel_type, int channel_direction, monitor_fn fn)
{
    struct client *c = client;
    lock();
    int i = 0;
    while (i < c->nregs && (c->regs[i].type != channel_type || c->regs[i].dir != channel_direction)) i++;
    int ok = i < 8;
    if (ok) {
        c->regs[i] = (struct reg){ channel_type, channel_direction, fn };
        if (i == c->nregs) c->nregs++;
    }
    intptr_t id = new_request(request_id);
    if (result_fn) queue(EV_CONMON, (void *)result_fn, c, id, ok ? AUD_SUCCESS : AUD_ERR_RANGE);
    unlock();
    return AUD_SUCCESS;
}

int _conmon_client_send_control_message(void *client, conmon_response_fn result_fn, void **request_id,
                                        const char *device_name, uint16_t message_class, const char *vendor_id,
                                        const uint8_t *body, uint16_t body_size, tv32 *server_timeout)
{
    (void)server_timeout;
    if (body_size > MAXBODY || (body_size && !body)) return AUD_ERR_RANGE;
    lock();
    load_file(0);
    struct sim *s = device_name ? find_name(device_name) : NULL;
    intptr_t id = new_request(request_id);
    if (result_fn) queue(EV_CONMON, (void *)result_fn, client, id, s ? AUD_SUCCESS : AUD_ERR_NOTFOUND);
    if (s) device_receive(s, message_class, vendor_id, body, body_size);
    unlock();
    return AUD_SUCCESS;
}

const char *_conmon_client_device_name_for_instance_id(void *client, const uint8_t *instance_id)
{
    (void)client;
    const char *n = NULL;
    lock();
    for (int i = 0; i < nsims && !n; i++)
        if (sims[i].present && !memcmp(sims[i].devid, instance_id, 8) && !instance_id[8] && !instance_id[9])
            n = sims[i].name;
    unlock();
    return n;
}

const char *_evvofen_get_audinate_vendor_id(void) { return audinate_vendor; }

/* ---- conmon message head and body readers ---- */

void _conmon_message_head_get_instance_id(const struct head *h, uint8_t *instance_id) { memcpy(instance_id, h->iid, 10); }
uint16_t _conmon_message_head_get_seqnum(const struct head *h) { return h->seq; }
const char *_conmon_message_head_get_vendor_id(const struct head *h) { return h->vendor; }
uint16_t _conmon_message_head_get_message_class(const struct head *h) { return h->cls; }
uint16_t _conmon_message_head_get_body_size(const struct head *h) { return h->size; }
int _conmon_audinate_message_get_type(const uint8_t *b) { return (int)get16(b + 2); }
uint16_t _conmon_audinate_message_get_version(const uint8_t *b) { return (uint16_t)get16(b); }

uint16_t _conmon_audinate_gpio_status_get_state_num(const uint8_t *b) { return (uint16_t)get16(b + 8); }

void _conmon_audinate_gpio_status_state_get_at_index(const uint8_t *b, uint16_t index, uint32_t *trigger_mask,
                                                     uint32_t *input_mask, uint32_t *input_value,
                                                     uint32_t *output_mask, uint32_t *output_value)
{
    if (index >= get16(b + 8)) return;
    const uint8_t *p = b + 12 + 20 * index;
    *trigger_mask = get32(p), *input_mask = get32(p + 4), *input_value = get32(p + 8);
    *output_mask = get32(p + 12), *output_value = get32(p + 16);
}

uint16_t _conmon_audinate_interface_status_num_interfaces(const uint8_t *b) { return (uint16_t)get16(b + 8); }
int _conmon_audinate_interface_status_get_mode(const uint8_t *b) { return (int)get16(b + 10); }
int _conmon_audinate_interface_status_get_flags(const uint8_t *b) { return (int)get32(b + 12); }

const uint8_t *_conmon_audinate_interface_status_interface_at_index(const uint8_t *b, uint16_t index)
{
    return index < get16(b + 8) ? b + 16 + IF_SIZE * index : NULL;
}

const uint8_t *_conmon_audinate_interface_get_mac_address(const uint8_t *i, const void *b) { (void)b; return i; }
uint32_t _conmon_audinate_interface_get_link_speed(const uint8_t *i, const void *b) { (void)b; return get32(i + 8); }
int _conmon_audinate_interface_get_flags(const uint8_t *i, const void *b) { (void)b; return (int)get32(i + 12); }
uint32_t _conmon_audinate_interface_get_ip_address(const uint8_t *i, const void *b) { (void)b; return raw32(i + 16); }
uint32_t _conmon_audinate_interface_get_netmask(const uint8_t *i, const void *b) { (void)b; return raw32(i + 20); }
uint32_t _conmon_audinate_interface_get_dns_server(const uint8_t *i, const void *b) { (void)b; return raw32(i + 24); }
uint32_t _conmon_audinate_interface_get_gateway(const uint8_t *i, const void *b) { (void)b; return raw32(i + 28); }
uint32_t _conmon_audinate_interface_is_reboot_configured(const uint8_t *i, const void *b) { (void)b; return get32(i + 32); }
int _conmon_audinate_interface_get_reboot_flags(const uint8_t *i, const void *b) { (void)b; return (int)get32(i + 36); }
uint32_t _conmon_audinate_interface_get_reboot_ip_address(const uint8_t *i, const void *b) { (void)b; return raw32(i + 40); }
uint32_t _conmon_audinate_interface_get_reboot_netmask(const uint8_t *i, const void *b) { (void)b; return raw32(i + 44); }
uint32_t _conmon_audinate_interface_get_reboot_dns_server(const uint8_t *i, const void *b) { (void)b; return raw32(i + 48); }
uint32_t _conmon_audinate_interface_get_reboot_gateway(const uint8_t *i, const void *b) { (void)b; return raw32(i + 52); }

const char *_conmon_audinate_manf_versions_status_get_manufacturer(const uint8_t *b) { return (const char *)b + 8; }
const char *_conmon_audinate_manf_versions_status_get_manufacturer_name(const uint8_t *b) { return (const char *)b + 24; }
const uint8_t *_conmon_audinate_manf_versions_status_get_model_id(const uint8_t *b) { return b + 88; }
const char *_conmon_audinate_manf_versions_status_get_model_name(const uint8_t *b) { return (const char *)b + 96; }
uint32_t _conmon_audinate_manf_versions_status_get_model_version(const uint8_t *b) { return get32(b + 160); }
const uint8_t *_conmon_audinate_manf_versions_status_get_serial_id(const uint8_t *b) { return b + 164; }
uint32_t _conmon_audinate_manf_versions_status_get_capabilities(const uint8_t *b) { return get32(b + 172); }
const char *_conmon_audinate_manf_versions_status_get_model_version_string(const uint8_t *b) { return (const char *)b + 176; }

struct dante_version { uint8_t major, minor; uint16_t bugfix; };

static void get_version(const uint8_t *p, struct dante_version *v, uint32_t *build)
{
    v->major = p[0], v->minor = p[1], v->bugfix = (uint16_t)get16(p + 2);
    *build = get32(p + 4);
}

void _conmon_audinate_manf_versions_status_get_software_version_build(const uint8_t *b, struct dante_version *v, uint32_t *build)
{
    get_version(b + 208, v, build);
}

void _conmon_audinate_manf_versions_status_get_firmware_version_build(const uint8_t *b, struct dante_version *v, uint32_t *build)
{
    get_version(b + 216, v, build);
}

/* ---- conmon control body builders ---- */

void _conmon_audinate_init_gpio_control(uint8_t *b, uint32_t delay_us, uint16_t fields, uint16_t gpio_state_num)
{
    if (gpio_state_num > MAXGPIO) gpio_state_num = MAXGPIO;
    memset(b, 0, 12 + 8 * (size_t)gpio_state_num);
    put_head(b, T_GPIO_CONTROL, delay_us);
    put16(b + 8, fields);
    put16(b + 10, gpio_state_num);
}

void _conmon_audinate_gpio_control_state_set_at_index(uint8_t *b, uint16_t index, uint32_t mask, uint32_t values)
{
    if (index >= get16(b + 10)) return;
    put32(b + 12 + 8 * index, mask);
    put32(b + 16 + 8 * index, values);
}

uint16_t _conmon_audinate_gpio_control_get_size(const uint8_t *b) { return (uint16_t)(12 + 8 * get16(b + 10)); }

void _conmon_audinate_init_interface_control(uint8_t *b, uint32_t delay_us)
{
    memset(b, 0, 12);
    put_head(b, T_IF_CONTROL, delay_us);
}

uint16_t _conmon_audinate_interface_control_get_size(const uint8_t *b) { return (uint16_t)(12 + 20 * get16(b + 8)); }

static uint8_t *interface_entry(uint8_t *b, uint16_t index)
{
    unsigned n = get16(b + 8), i = 0;
    while (i < n && get16(b + 12 + 20 * i) != index) i++;
    if (i == MAXIFCTL) return NULL;
    if (i == n) put16(b + 8, n + 1);
    uint8_t *e = b + 12 + 20 * i;
    memset(e, 0, 20);
    put16(e, index);
    return e;
}

void _conmon_audinate_interface_control_set_interface_address_static(uint8_t *b, uint16_t index, uint32_t ip,
                                                                      uint32_t netmask, uint32_t dns, uint32_t gateway)
{
    uint8_t *e = interface_entry(b, index);
    if (!e) return;
    put16(e + 2, 1);
    memcpy(e + 4, &ip, 4);
    memcpy(e + 8, &netmask, 4);
    memcpy(e + 12, &dns, 4);
    memcpy(e + 16, &gateway, 4);
}

void _conmon_audinate_interface_control_set_interface_address_dynamic(uint8_t *b, uint16_t index)
{
    uint8_t *e = interface_entry(b, index);
    if (e) put16(e + 2, 2);
}

void _conmon_audinate_init_query_message(uint8_t *b, int type, uint32_t delay_us) { put_head(b, type & 0xFFFF, delay_us); }
uint16_t _conmon_audinate_query_message_get_size(const uint8_t *b) { (void)b; return 8; }

void _conmon_audinate_init_sys_reset_control(uint8_t *b, uint32_t delay_us)
{
    memset(b, 0, 10);
    put_head(b, T_SYS_RESET, delay_us);
}

void _conmon_audinate_sys_reset_control_set_mode(uint8_t *b, uint16_t mode) { put16(b + 8, mode); }
uint16_t _conmon_audinate_sys_reset_control_get_size(const uint8_t *b) { (void)b; return 10; }

/* ---- browsing ---- */

int _db_browse_new_dapi(void *dapi, int types, void **browse_ptr)
{
    (void)dapi, (void)types;
    struct browse *b = calloc(1, sizeof *b);
    if (!b) return 6;
    lock();
    b->next = browses;
    browses = b;
    unlock();
    *browse_ptr = b;
    return AUD_SUCCESS;
}

/* Simulated browsing opens no sockets. */
int _db_browse_set_max_sockets(void *browse, uint32_t max_sockets) { (void)browse, (void)max_sockets; return AUD_SUCCESS; }

void _db_browse_set_node_changed_callback(void *browse, node_fn fn)
{
    lock();
    ((struct browse *)browse)->on_node = fn;
    unlock();
}

void _db_browse_config_init_defaults(void *config) { (void)config; }

int _db_browse_start_config(void *browse, const void *config)
{
    (void)config;
    lock();
    ((struct browse *)browse)->started = 1;
    unlock();
    return AUD_SUCCESS;
}

void _db_browse_stop(void *browse)
{
    lock();
    ((struct browse *)browse)->started = 0;
    unlock();
}

void _db_browse_delete(void *browse)
{
    lock();
    ((struct browse *)browse)->deleted = 1;
    unlock();
}

int _db_browse_device_get_browse_types(const struct bnode *d) { return d->types; }
const char *_db_browse_device_get_name(const struct bnode *d) { return d->name; }
const uint8_t *_db_browse_device_get_instance_id(const struct bnode *d) { return d->iid; }
