/*
 * screenengine.c - a plain stand-in for the native engine of the screen integration service.
 *
 * The real engine (the service that keeps sessions to legacy hosts, their pools, the host
 * terminal emulation and the screen recognition) is a host program that can't be had here. This
 * stand-in lets ValvoRa's code run: it keeps the service's shared block (licences, pools,
 * sessions), simulates each host of its settings from a plain screens file (screens with fields,
 * a cursor, and the screen each AID key answers with), loads screen definitions from a plain text
 * file, recognises the live screen, reads and writes mapped fields and writes maps as XML and
 * JSON. It is built into libscreenengine.so, the library Module's DllImports name.
 *
 * Settings: the file that SCREENENGINE_SETTINGS names, else engine.settings beside this library.
 * Every entry point takes one lock, so it is safe to call from several threads.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include <time.h>

#define ROWS 24
#define COLS 80
#define CELLS (ROWS * COLS)
#define BUFSIZE 32768
#define SCREEN_AT 10324
#define CHARSET_AT 31612
#define MAXPOOLS 16
#define MAXHOSTS 8
#define MAXSES 64
#define MAXCTX 128

/* ---- the layouts ValvoRa reads (NativeTypes.cs mirrors them) ---- */

typedef struct _POOL {
    int nMaxSessions, nAllocSessions, nActiveSessions, nHost, reserved;
    char pad[2];
    char szName[26];                       /* byte 22 */
} _POOL;

typedef struct _APPLETINITBLOCK {
    int fTracing, nPools, nKeyType, nSessions, nActiveSessions, dwNormalSessions, dwPooledLicenses, fViewerOnly;
    char pad1[72 - 32];
    int hllapiCallTimeout;                 /* byte 72 */
    char pad2[732 - 76];
    _POOL pools[MAXPOOLS];                 /* byte 732 */
} _APPLETINITBLOCK;

struct _WHCONTEXT;

struct ses_state {                         /* the engine's own part of a session */
    int state;                             /* 0 free, 1 idle, 2 active, 3 reserved */
    int pool, host, scr, pending, ef, pad;
    long long due;                         /* when the pending host answer arrives (ms) */
    struct _WHCONTEXT *ctx;
    unsigned char *buf;                    /* return buffer: screen cells from SCREEN_AT */
    unsigned char model[CELLS][4];         /* character, attribute flags, entry flags, colours */
};

typedef struct _SESSION {
    int nSessionPort, nCursor, nUpdates, fLocked, nRows, nCols;
    struct ses_state e;
    char pad[10068 - 24 - sizeof(struct ses_state)];
    char szIP[32];                         /* byte 10068 */
} _SESSION;

typedef struct _WHCONTEXT {
    int EFprocess, bTrace, fPaddingMode, chPadding;
    char *pNetReturnBuffer;
    _SESSION *pSession;
    int fNotify, fChanged, inUse, appID;
} _WHCONTEXT;

typedef struct _CALLCTL {
    char szHost[64], szPool[32], szKey[64];
    int nPort, fNewSession;
} _CALLCTL;

typedef struct _CALLER {
    _SESSION *pSession;
    _WHCONTEXT *hwh;
    int fNewSession, appID, nUnlink;       /* nUnlink: 0 stop, 1 release, 2 reserve */
    char szPool[32];
} _CALLER;

typedef struct _OSVERSIONINFOA {
    unsigned dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    char szCSDVersion[128];
} _OSVERSIONINFOA;

typedef struct _SMFIELD {
    int nMap, index, row, column, length, flags, reserved;   /* flags: 1 read, 2 write, 4 right adjust */
    char name[32];                         /* byte 28 */
} _SMFIELD;

typedef struct _SMAP {
    _SMFIELD *pFields;
    int nScn, index, fieldCount, reserved, multiRow, numRows, rowHeight;
    char name[32];                         /* byte 36 */
} _SMAP;

typedef struct _TOPDEF { int mapCount, nScn; } _TOPDEF;

typedef struct RECOG { int row, col; char text[COLS + 1]; } RECOG;

typedef struct _SCN {
    char name[32], description[64];
    int screenID, mapCount;
    _SMAP *pSMap;
    int flags, appID;                      /* flags bit 2: default screen */
    _TOPDEF *pTopDef;
    int nRecog;
    RECOG *recog;
} _SCN;

_Static_assert(offsetof(_APPLETINITBLOCK, hllapiCallTimeout) == 72, "shared block");
_Static_assert(offsetof(_APPLETINITBLOCK, pools) == 732 && sizeof(_POOL) == 48, "pools");
_Static_assert(offsetof(_POOL, szName) == 22, "pool name");
_Static_assert(offsetof(_SESSION, szIP) == 10068, "session IP");
_Static_assert(offsetof(_SMAP, fieldCount) == 16 && offsetof(_SMAP, name) == 36, "map");
_Static_assert(offsetof(_SMFIELD, flags) == 20 && offsetof(_SMFIELD, name) == 28, "map field");

/* ---- the simulated hosts ---- */

typedef struct HKEY { char key[16], next[32]; int delay; } HKEY;
typedef struct HSCREEN {
    char name[32];
    unsigned char cell[CELLS][4];
    int cursor, nkeys;
    HKEY keys[32];
} HSCREEN;
typedef struct HOST {
    char name[32], charset[32];
    int port, appID, nscr;
    HSCREEN *scr;
} HOST;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static _APPLETINITBLOCK sia;
static int attached;
static HOST hosts[MAXHOSTS];
static int nhosts;
static char logfile[512], screensdir[512];
static _SESSION sessions[MAXSES];
static _WHCONTEXT contexts[MAXCTX];
static _SCN **defs;
static int ndefs;
static struct { char name[32]; int id; } apps[32];
static int napps;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static void copyz(char *to, const char *from, size_t n)
{
    strncpy(to, from ? from : "", n - 1);
    to[n - 1] = 0;
}

static void logline(const char *category, const char *text)
{
    FILE *f;
    char stamp[32];
    time_t t = time(NULL);
    if (!logfile[0] || !(f = fopen(logfile, "a")))
        return;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&t));
    fprintf(f, "%s [%s] %s\n", stamp, category ? category : "", text ? text : "");
    fclose(f);
}

static void trace(_WHCONTEXT *ctx, const char *call, const char *arg, int rc)
{
    char line[512];
    if (!ctx || !ctx->bTrace || !ctx->pSession)
        return;
    snprintf(line, sizeof line, "session %d %s \"%s\" rc=%d", ctx->pSession->nSessionPort, call, arg ? arg : "", rc);
    logline("TRACE", line);
}

/* a relative file name is taken from the folder of base */
static void resolve(char *out, size_t n, const char *dir, const char *name)
{
    if (name[0] == '/' || !dir[0])
        copyz(out, name, n);
    else
        snprintf(out, n, "%s/%s", dir, name);
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == '\n' || e[-1] == '\r' || e[-1] == ' ' || e[-1] == '\t'))
        *--e = 0;
    return s;
}

/* ---- screens files of the hosts ---- */

static int field_flags(const char *list, unsigned char *attr, unsigned char *entry)
{
    char buf[128], *tok, *save;
    copyz(buf, list, sizeof buf);
    *attr = 1;
    *entry = 0;
    for (tok = strtok_r(buf, ",", &save); tok; tok = strtok_r(NULL, ",", &save)) {
        if (!strcmp(tok, "input")) *attr |= 0x80;
        else if (!strcmp(tok, "bold")) *attr |= 0x02;
        else if (!strcmp(tok, "underline")) *attr |= 0x08;
        else if (!strcmp(tok, "flash")) *attr |= 0x10;
        else if (!strcmp(tok, "hidden")) *attr |= 0x32;
        else if (!strcmp(tok, "numeric")) *entry |= 0x20;
        else if (strcmp(tok, "prot")) return -1;
    }
    return 0;
}

/* every cell belongs to the field of the attribute cell before it (wrapping at the screen end) */
static void spread_attributes(HSCREEN *s)
{
    int i, k, start, last = -1;
    for (i = CELLS - 1; i >= 0 && last < 0; i--)
        if (s->cell[i][1] & 1)
            last = i;
    if (last < 0)
        return;
    for (start = last, k = 1; k <= CELLS; k++) {
        i = (start + k) % CELLS;
        if (s->cell[i][1] & 1)
            last = i;
        else {
            s->cell[i][1] = s->cell[last][1] & ~1;
            s->cell[i][2] = s->cell[last][2];
            s->cell[i][3] = s->cell[last][3];
        }
    }
}

static int load_host_screens(HOST *h, const char *file)
{
    FILE *f = fopen(file, "r");
    char line[512], word[32], flags[128];
    int row, col, n, lineno = 0, bad = 0;
    HSCREEN *cur = NULL;
    if (!f)
        return -1;
    while (fgets(line, sizeof line, f)) {
        char *p = trim(line);
        lineno++;
        if (!*p || *p == '#')
            continue;
        if (sscanf(p, "%31s", word) != 1)
            continue;
        if (!strcmp(word, "charset")) {
            copyz(h->charset, trim(p + 7), sizeof h->charset);
        } else if (!strcmp(word, "screen")) {
            h->scr = realloc(h->scr, (h->nscr + 1) * sizeof(HSCREEN));
            cur = &h->scr[h->nscr++];
            memset(cur, 0, sizeof *cur);
            copyz(cur->name, trim(p + 6), sizeof cur->name);
        } else if (cur && !strcmp(word, "field") && sscanf(p, "field %d %d %127s %n", &row, &col, flags, &n) >= 3) {
            int at = (row - 1) * COLS + (col - 1), i;
            unsigned char attr, entry;
            const char *text = (size_t)n <= strlen(p) ? p + n : "";
            if (at < 0 || at >= CELLS || field_flags(flags, &attr, &entry)) {
                bad = lineno;
                break;
            }
            cur->cell[at][1] = attr;
            cur->cell[at][2] = entry;
            for (i = 0; text[i] && i < CELLS - 1; i++)
                cur->cell[(at + 1 + i) % CELLS][0] = (unsigned char)text[i];
        } else if (cur && !strcmp(word, "cursor") && sscanf(p, "cursor %d %d", &row, &col) == 2) {
            cur->cursor = (row - 1) * COLS + (col - 1);
        } else if (cur && !strcmp(word, "key") && cur->nkeys < 32) {
            HKEY *k = &cur->keys[cur->nkeys];
            k->delay = 0;
            if (sscanf(p, "key %14[^]]] %31s %d", k->key, k->next, &k->delay) < 2) {
                bad = lineno;
                break;
            }
            strcat(k->key, "]");
            cur->nkeys++;
        } else {
            bad = lineno;
            break;
        }
    }
    fclose(f);
    for (n = 0; n < h->nscr; n++)
        spread_attributes(&h->scr[n]);
    return bad;
}

/* ---- settings ---- */

static void settings_path(char *out, size_t n)
{
    const char *env = getenv("SCREENENGINE_SETTINGS");
    Dl_info info;
    char *slash;
    if (env && *env) {
        copyz(out, env, n);
        return;
    }
    out[0] = 0;
    if (dladdr((void *)settings_path, &info) && info.dli_fname) {
        copyz(out, info.dli_fname, n);
        if ((slash = strrchr(out, '/')))
            slash[1] = 0;
        else
            out[0] = 0;
    }
    strncat(out, "engine.settings", n - strlen(out) - 1);
}

static int read_settings(FILE *f, const char *dir)
{
    char line[512], a[256], b[256], c[256];
    int x, y;
    sia.hllapiCallTimeout = 30;
    while (fgets(line, sizeof line, f)) {
        char *p = trim(line);
        if (!*p || *p == '#')
            continue;
        if (sscanf(p, "sessions %d", &x) == 1) sia.nSessions = x;
        else if (sscanf(p, "normal %d", &x) == 1) sia.dwNormalSessions = x;
        else if (sscanf(p, "pooled %d", &x) == 1) sia.dwPooledLicenses = x;
        else if (sscanf(p, "timeout %d", &x) == 1) sia.hllapiCallTimeout = x;
        else if (sscanf(p, "trace %d", &x) == 1) sia.fTracing = x;
        else if (sscanf(p, "vieweronly %d", &x) == 1) sia.fViewerOnly = x;
        else if (sscanf(p, "keytype %255s", a) == 1) sia.nKeyType = strcmp(a, "ip_port") == 0;
        else if (sscanf(p, "logfile %255s", a) == 1) resolve(logfile, sizeof logfile, dir, a);
        else if (sscanf(p, "screens %255s", a) == 1) resolve(screensdir, sizeof screensdir, dir, a);
        else if (sscanf(p, "pool %255s %d %255s", a, &x, b) == 3 && sia.nPools < MAXPOOLS) {
            _POOL *pl = &sia.pools[sia.nPools++];
            copyz(pl->szName, a, sizeof pl->szName);
            pl->nMaxSessions = x;
            pl->nHost = -1;
            for (y = 0; y < nhosts; y++)
                if (!strcmp(hosts[y].name, b))
                    pl->nHost = y;
        } else if ((y = sscanf(p, "host %255s %d %255s %d", a, &x, b, &hosts[nhosts].appID)) >= 3 && nhosts < MAXHOSTS) {
            HOST *h = &hosts[nhosts++];
            if (y == 3)
                h->appID = 0;
            copyz(h->name, a, sizeof h->name);
            copyz(h->charset, "ISO-8859-1", sizeof h->charset);
            h->port = x;
            resolve(c, sizeof c, dir, b);
            if (load_host_screens(h, c))
                fprintf(stderr, "screenengine: can't read the screens of host %s from %s\n", a, c);
        }
    }
    return 0;
}

/* the settings are read once; 1 when they can't be read. Called under the lock. */
static int attach(void)
{
    char path[512], dir[512], *slash;
    FILE *f;
    int i, rc = 0;
    settings_path(path, sizeof path);
    if (!(f = fopen(path, "r")))
        rc = 1;
    else {
        if (!attached) {
            copyz(dir, path, sizeof dir);
            if ((slash = strrchr(dir, '/')))
                *slash = 0;
            else
                copyz(dir, ".", sizeof dir);
            read_settings(f, dir);
            for (i = 0; i < MAXSES; i++) {
                sessions[i].nSessionPort = 20001 + i;
                sessions[i].nRows = ROWS;
                sessions[i].nCols = COLS;
                copyz(sessions[i].szIP, "127.0.0.1", sizeof sessions[i].szIP);
                sessions[i].e.buf = calloc(1, BUFSIZE);
            }
            attached = 1;
        }
        fclose(f);
    }
    return rc;
}

int ConnectTermService(void)
{
    int rc;
    pthread_mutex_lock(&lock);
    rc = attach();
    pthread_mutex_unlock(&lock);
    return rc;
}

_APPLETINITBLOCK *MapSharedBlock(void)
{
    return attached ? &sia : NULL;
}

int GetVersionExA(_OSVERSIONINFOA *vi)
{
    struct utsname u;
    if (!vi || vi->dwOSVersionInfoSize < sizeof *vi || uname(&u))
        return 0;
    vi->dwMajorVersion = vi->dwMinorVersion = vi->dwBuildNumber = 0;
    sscanf(u.release, "%u.%u.%u", &vi->dwMajorVersion, &vi->dwMinorVersion, &vi->dwBuildNumber);
    vi->dwPlatformId = 2;  /* an NT-class system: protected, multi-user */
    snprintf(vi->szCSDVersion, sizeof vi->szCSDVersion, "%s %s", u.sysname, u.release);
    return 1;
}

int ErrorLog(const char *category, const char *text)
{
    pthread_mutex_lock(&lock);
    logline(category, text);
    pthread_mutex_unlock(&lock);
    return 0;
}

void InitTrace(void)
{
    ErrorLog("TRACE", "tracing started");
}

const char *GetHLRCText(unsigned short rc)
{
    switch (rc) {
    case 0: return "OK";
    case 1: return "not connected to a host session";
    case 2: return "parameter error: unknown key or bad value";
    case 4: return "host busy: its answer is still pending";
    case 5: return "input inhibited: protected field";
    case 9: return "system error: service not available";
    case 11: return "resource unavailable: no licence left for another session";
    case 12: return "no idle session in the pool and the pool is at its maximum";
    case 13: return "unknown pool";
    case 14: return "unknown host or no host at that port";
    case 15: return "no session is reserved under that key";
    default: return "unknown return code";
    }
}

/* ---- sessions ---- */

static void recount(void)
{
    int i;
    for (i = 0; i < sia.nPools; i++)
        sia.pools[i].nAllocSessions = sia.pools[i].nActiveSessions = 0;
    sia.nActiveSessions = 0;
    for (i = 0; i < MAXSES; i++) {
        struct ses_state *e = &sessions[i].e;
        if (!e->state)
            continue;
        if (e->state == 2)
            sia.nActiveSessions++;
        if (e->pool >= 0) {
            sia.pools[e->pool].nAllocSessions++;
            if (e->state == 2)
                sia.pools[e->pool].nActiveSessions++;
        }
    }
}

static int writable(_SESSION *s, int i)
{
    return (s->e.model[i][1] & 0x81) == 0x80;
}

static int is_attr(_SESSION *s, int i)
{
    return s->e.model[i][1] & 1;
}

/* the padding mode and character the screen was drawn with */
static int pad_key(_WHCONTEXT *ctx)
{
    return ctx && ctx->fPaddingMode ? 256 | (ctx->chPadding & 255) : 0;
}

static void render(_SESSION *s)
{
    _WHCONTEXT *ctx = s->e.ctx;
    unsigned char *b = s->e.buf + SCREEN_AT;
    int i, ef = ctx ? ctx->EFprocess : 0;
    for (i = 0; i < CELLS; i++) {
        b[4 * i] = s->e.model[i][0];
        if (!b[4 * i] && ctx && ctx->fPaddingMode && writable(s, i))
            b[4 * i] = (unsigned char)ctx->chPadding;
        b[4 * i + 1] = s->e.model[i][1];
        b[4 * i + 2] = ef ? s->e.model[i][2] : 0;
        b[4 * i + 3] = ef ? s->e.model[i][3] : 0;
    }
    copyz((char *)s->e.buf + CHARSET_AT, s->e.host >= 0 ? hosts[s->e.host].charset : "", 32);
    s->e.ef = ef;
    s->e.pad = pad_key(ctx);
}

static void show(_SESSION *s, int scr)
{
    HOST *h = &hosts[s->e.host];
    s->e.scr = scr;
    if (scr >= 0 && scr < h->nscr) {
        memcpy(s->e.model, h->scr[scr].cell, sizeof s->e.model);
        s->nCursor = h->scr[scr].cursor;
    }
    s->nUpdates++;
    if (s->e.ctx && s->e.ctx->fNotify)
        s->e.ctx->fChanged = 1;
    render(s);
}

/* the host's pending answer lands when due; a changed extended-attribute or padding mode is
   rendered anew */
static void pump(_SESSION *s)
{
    if (s->fLocked && now_ms() >= s->e.due) {
        s->fLocked = 0;
        show(s, s->e.pending);
    } else if (s->e.ctx && (s->e.ef != s->e.ctx->EFprocess || s->e.pad != pad_key(s->e.ctx)))
        render(s);
}

static _SESSION *new_session(int host, int pool)
{
    int i;
    for (i = 0; i < MAXSES; i++)
        if (!sessions[i].e.state) {
            _SESSION *s = &sessions[i];
            s->e.state = 1;
            s->e.host = host;
            s->e.pool = pool;
            s->fLocked = 0;
            s->e.ctx = NULL;
            show(s, 0);
            return s;
        }
    return NULL;
}

static int count_sessions(int pooled)
{
    int i, n = 0;
    for (i = 0; i < MAXSES; i++)
        if (sessions[i].e.state && (sessions[i].e.pool >= 0) == pooled)
            n++;
    return n;
}

static void session_key(_SESSION *s, char *out, size_t n)
{
    if (sia.nKeyType == 1)
        snprintf(out, n, "%d_%s", s->nSessionPort, s->szIP);
    else
        snprintf(out, n, "%d", s->nSessionPort);
}

static int link_session(_CALLCTL *ctl, _CALLER *caller)
{
    _SESSION *s = NULL;
    int i, p = -1, h = -1, created = 0;
    char key[64];
    if (!attached)
        return 9;
    if (sia.nActiveSessions >= sia.nSessions)
        return 11;
    if (ctl->szKey[0]) {
        for (i = 0; i < MAXSES && !s; i++) {
            session_key(&sessions[i], key, sizeof key);
            if (sessions[i].e.state == 3 && !strcmp(key, ctl->szKey))
                s = &sessions[i];
        }
        if (!s && !ctl->szPool[0] && !ctl->szHost[0])
            return 15;
    }
    if (!s && ctl->szPool[0]) {
        for (i = 0; i < sia.nPools; i++)
            if (!strcmp(sia.pools[i].szName, ctl->szPool))
                p = i;
        if (p < 0 || sia.pools[p].nHost < 0)
            return 13;
        for (i = 0; i < MAXSES && !s && !ctl->fNewSession; i++)
            if (sessions[i].e.state == 1 && sessions[i].e.pool == p)
                s = &sessions[i];
        if (!s) {
            if (sia.pools[p].nAllocSessions >= sia.pools[p].nMaxSessions)
                return 12;
            if (count_sessions(1) >= sia.dwPooledLicenses)
                return 11;
            s = new_session(sia.pools[p].nHost, p);
            created = 1;
        }
    } else if (!s) {
        for (i = 0; i < nhosts; i++)
            if (!strcmp(hosts[i].name, ctl->szHost) && hosts[i].port == ctl->nPort)
                h = i;
        if (h < 0)
            return 14;
        if (count_sessions(0) >= sia.dwNormalSessions)
            return 11;
        s = new_session(h, -1);
        created = 1;
    }
    if (!s)
        return 11;
    for (i = 0; i < MAXCTX && contexts[i].inUse; i++)
        ;
    if (i == MAXCTX)
        return 11;
    memset(&contexts[i], 0, sizeof contexts[i]);
    contexts[i].inUse = 1;
    contexts[i].pSession = s;
    contexts[i].pNetReturnBuffer = (char *)s->e.buf;
    contexts[i].appID = hosts[s->e.host].appID;
    contexts[i].bTrace = sia.fTracing;
    s->e.ctx = &contexts[i];
    s->e.state = 2;
    render(s);
    caller->pSession = s;
    caller->hwh = &contexts[i];
    caller->fNewSession = created;
    caller->appID = contexts[i].appID;
    caller->nUnlink = 0;
    copyz(caller->szPool, s->e.pool >= 0 ? sia.pools[s->e.pool].szName : "", sizeof caller->szPool);
    recount();
    return 0;
}

int LinkCaller(_CALLCTL *ctl, _CALLER *caller)
{
    int rc;
    pthread_mutex_lock(&lock);
    rc = link_session(ctl, caller);
    if (!rc)
        trace(caller->hwh, "LinkCaller", ctl->szKey[0] ? ctl->szKey : ctl->szPool[0] ? ctl->szPool : ctl->szHost, rc);
    pthread_mutex_unlock(&lock);
    return rc;
}

int UnlinkCaller(_CALLER *caller)
{
    static const char *how[] = { "stop", "release", "reserve" };
    _SESSION *s;
    pthread_mutex_lock(&lock);
    s = caller->pSession;
    if (!s || !caller->hwh || caller->hwh->pSession != s) {
        pthread_mutex_unlock(&lock);
        return 1;
    }
    trace(caller->hwh, "UnlinkCaller", how[caller->nUnlink % 3], 0);
    if (caller->nUnlink == 2)
        s->e.state = 3;
    else if (caller->nUnlink == 1 && s->e.pool >= 0)
        s->e.state = 1;
    else
        s->e.state = 0;
    caller->hwh->inUse = 0;
    caller->hwh->pSession = NULL;
    s->e.ctx = NULL;
    caller->pSession = NULL;
    recount();
    pthread_mutex_unlock(&lock);
    return 0;
}

/* ---- the host screen: keys, text and waits ---- */

static int next_input(_SESSION *s, int from)
{
    int k, i;
    for (k = 1; k <= CELLS; k++) {
        i = (from + k) % CELLS;
        if (writable(s, i) && is_attr(s, (i + CELLS - 1) % CELLS))
            return i;
    }
    return from;
}

static int field_start(_SESSION *s, int i)
{
    while (!is_attr(s, (i + CELLS - 1) % CELLS))
        i = (i + CELLS - 1) % CELLS;
    return i;
}

static int prev_input(_SESSION *s, int from)
{
    int k, i;
    if (writable(s, from) && field_start(s, from) != from)
        return field_start(s, from);
    for (k = 1; k <= CELLS; k++) {
        i = (from + CELLS - k) % CELLS;
        if (writable(s, i) && is_attr(s, (i + CELLS - 1) % CELLS))
            return i;
    }
    return from;
}

static int delete_char(_SESSION *s, int i)
{
    int j;
    if (!writable(s, i))
        return 5;
    for (j = (i + 1) % CELLS; !is_attr(s, j); i = j, j = (j + 1) % CELLS)
        s->e.model[i][0] = s->e.model[j][0];
    s->e.model[i][0] = 0;
    return 0;
}

static int is_aid(const char *k)
{
    int n;
    if (!strcmp(k, "[enter]") || !strcmp(k, "[clear]") || !strcmp(k, "[attn]") || !strcmp(k, "[sysreq]"))
        return 1;
    if (sscanf(k, "[pf%d]", &n) == 1 && n >= 1 && n <= 24)
        return 1;
    return sscanf(k, "[pa%d]", &n) == 1 && n >= 1 && n <= 3;
}

static void send_aid(_SESSION *s, const char *k)
{
    HOST *h = &hosts[s->e.host];
    HSCREEN *cur = s->e.scr < h->nscr ? &h->scr[s->e.scr] : NULL;
    int i, next = s->e.scr, delay = 0;
    for (i = 0; cur && i < cur->nkeys; i++)
        if (!strcmp(cur->keys[i].key, k)) {
            int j;
            delay = cur->keys[i].delay;
            for (j = 0; j < h->nscr; j++)
                if (!strcmp(h->scr[j].name, cur->keys[i].next))
                    next = j;
        }
    if (delay > 0) {
        s->fLocked = 1;
        s->e.pending = next;
        s->e.due = now_ms() + delay;
    } else
        show(s, next);
}

static int do_key(_SESSION *s, const char *k)
{
    int c = s->nCursor, i;
    if (is_aid(k)) send_aid(s, k);
    else if (!strcmp(k, "[tab]")) s->nCursor = next_input(s, c);
    else if (!strcmp(k, "[back tab]")) s->nCursor = prev_input(s, c);
    else if (!strcmp(k, "[home]")) s->nCursor = next_input(s, CELLS - 1);
    else if (!strcmp(k, "[new line]")) s->nCursor = next_input(s, ((c / COLS + 1) % ROWS * COLS + CELLS - 1) % CELLS);
    else if (!strcmp(k, "[left]")) s->nCursor = (c + CELLS - 1) % CELLS;
    else if (!strcmp(k, "[right]")) s->nCursor = (c + 1) % CELLS;
    else if (!strcmp(k, "[up]")) s->nCursor = (c + CELLS - COLS) % CELLS;
    else if (!strcmp(k, "[down]")) s->nCursor = (c + COLS) % CELLS;
    else if (!strcmp(k, "[delete]")) return delete_char(s, c);
    else if (!strcmp(k, "[backspace]")) {
        if (!writable(s, (c + CELLS - 1) % CELLS))
            return 5;
        s->nCursor = (c + CELLS - 1) % CELLS;
        return delete_char(s, s->nCursor);
    } else if (!strcmp(k, "[erase eof]")) {
        if (!writable(s, c))
            return 5;
        for (i = c; !is_attr(s, i); i = (i + 1) % CELLS)
            s->e.model[i][0] = 0;
    } else if (!strcmp(k, "[erase input]")) {
        for (i = 0; i < CELLS; i++)
            if (writable(s, i))
                s->e.model[i][0] = 0;
        s->nCursor = next_input(s, CELLS - 1);
    } else
        return 2;
    return 0;
}

static int type_char(_SESSION *s, char ch)
{
    int c = s->nCursor;
    if (!writable(s, c))
        return 5;
    s->e.model[c][0] = (unsigned char)ch;
    c = (c + 1) % CELLS;
    s->nCursor = is_attr(s, c) ? next_input(s, c) : c;
    return 0;
}

static _SESSION *ctx_session(_WHCONTEXT **hwh)
{
    if (!hwh || !*hwh || !(*hwh)->inUse || !(*hwh)->pSession)
        return NULL;
    pump((*hwh)->pSession);
    return (*hwh)->pSession;
}

/* *pwstatus: 1 when an AID key went to the host */
unsigned short HLSendKey(_WHCONTEXT **hwh, const char *sz, unsigned short *pwstatus, unsigned short internal)
{
    _SESSION *s;
    int rc = 0;
    const char *p = sz;
    (void)internal;
    pthread_mutex_lock(&lock);
    if (pwstatus)
        *pwstatus = 0;
    if (!(s = ctx_session(hwh)))
        rc = 1;
    while (!rc && p && *p) {
        if (s->fLocked)
            rc = 4;
        else if (*p == '[' && p[1] != '[') {
            char key[32];
            const char *e = strchr(p, ']');
            size_t n = e ? (size_t)(e - p + 1) : 0;
            if (!e || n >= sizeof key)
                rc = 2;
            else {
                int i;
                for (i = 0; i < (int)n; i++)
                    key[i] = (char)tolower((unsigned char)p[i]);
                key[n] = 0;
                if (!(rc = do_key(s, key)) && is_aid(key) && pwstatus)
                    *pwstatus = 1;
                p = e + 1;
            }
        } else {
            rc = type_char(s, *p);
            p += *p == '[' ? 2 : 1;
        }
    }
    if (s) {
        render(s);
        trace(*hwh, "HLSendKey", sz, rc);
    }
    pthread_mutex_unlock(&lock);
    return (unsigned short)rc;
}

/* szCall "on" or "off" turns host notification for the context on or off ("on" while it is on
   keeps a change not yet seen). *wpstatus: bit 0 the host changed the screen since the last call
   (cleared unless internal), bit 1 the host's answer is still pending, bit 2 notification is off */
unsigned short HLStartHostNotification(_WHCONTEXT **m, const char *szCall, unsigned short *wpstatus, unsigned short internal)
{
    _SESSION *s;
    _WHCONTEXT *ctx;
    pthread_mutex_lock(&lock);
    if (!(s = ctx_session(m))) {
        pthread_mutex_unlock(&lock);
        return 1;
    }
    ctx = *m;
    if (szCall && !strcmp(szCall, "on") && !ctx->fNotify)
        ctx->fNotify = 1, ctx->fChanged = 0;
    else if (szCall && !strcmp(szCall, "off"))
        ctx->fNotify = ctx->fChanged = 0;
    *wpstatus = (ctx->fChanged ? 1 : 0) | (s->fLocked ? 2 : 0) | (ctx->fNotify ? 0 : 4);
    if (!internal)
        ctx->fChanged = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int SetTextPadded(_SESSION *pses, const char *sz, char pad, int r, int c, int l)
{
    int at = r * COLS + c, i, n = (int)strlen(sz);
    if (at < 0 || at >= CELLS)
        return 2;
    pthread_mutex_lock(&lock);
    for (i = 0; i < l && at + i < CELLS; i++)
        if (i < n)
            pses->e.model[at + i][0] = (unsigned char)sz[i];
        else if (pad)
            pses->e.model[at + i][0] = (unsigned char)pad;
    render(pses);
    trace(pses->e.ctx, "SetTextPadded", sz, 0);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* ---- screen definitions ---- */

int GetAppID(const char *app)
{
    int i, id = -1;
    const char *p = app;
    while (*p && isdigit((unsigned char)*p))
        p++;
    if (*app && !*p)
        return atoi(app);
    pthread_mutex_lock(&lock);
    for (i = 0; i < napps && id < 0; i++)
        if (!strcmp(apps[i].name, app))
            id = apps[i].id;
    pthread_mutex_unlock(&lock);
    return id;
}

static int parse_defs(FILE *f, _TOPDEF *pdef, int maxdef, _SCN ***out, int *nout)
{
    char line[512], a[64], flags[16];
    int lineno = 0, x, y, z, w, n;
    _SCN *scn = NULL;
    _SMAP *map = NULL;
    while (fgets(line, sizeof line, f)) {
        char *p = trim(line);
        lineno++;
        if (!*p || *p == '#')
            continue;
        if (sscanf(p, "app %63s %d", a, &x) == 2) {
            if (napps == 32)
                return lineno;
            copyz(apps[napps].name, a, sizeof apps[napps].name);
            apps[napps++].id = x;
        } else if (sscanf(p, "screen %31s %d %d %15s %n", a, &x, &y, flags, &n) == 4) {
            if (*nout >= maxdef)
                return lineno;
            scn = calloc(1, sizeof *scn);
            copyz(scn->name, a, sizeof scn->name);
            copyz(scn->description, (size_t)n <= strlen(p) ? p + n : "", sizeof scn->description);
            scn->screenID = x;
            scn->appID = y;
            scn->flags = strcmp(flags, "default") ? 0 : 4;
            scn->pTopDef = pdef;
            map = NULL;
            *out = realloc(*out, (*nout + 1) * sizeof **out);
            (*out)[(*nout)++] = scn;
        } else if (scn && sscanf(p, "recog %d %d %n", &x, &y, &n) == 2 && (size_t)n < strlen(p)) {
            scn->recog = realloc(scn->recog, (scn->nRecog + 1) * sizeof(RECOG));
            scn->recog[scn->nRecog].row = x - 1;
            scn->recog[scn->nRecog].col = y - 1;
            copyz(scn->recog[scn->nRecog++].text, p + n, COLS + 1);
        } else if (scn && sscanf(p, "map %31s %d %d %d", a, &x, &y, &z) == 4) {
            scn->pSMap = realloc(scn->pSMap, (scn->mapCount + 1) * sizeof(_SMAP));
            map = &scn->pSMap[scn->mapCount];
            memset(map, 0, sizeof *map);
            copyz(map->name, a, sizeof map->name);
            map->index = scn->mapCount++;
            map->multiRow = x;
            map->numRows = y;
            map->rowHeight = z;
        } else if (map && sscanf(p, "mfield %31s %d %d %d %15s", a, &x, &y, &z, flags) == 5) {
            _SMFIELD *fl;
            map->pFields = realloc(map->pFields, (map->fieldCount + 1) * sizeof(_SMFIELD));
            fl = &map->pFields[map->fieldCount];
            memset(fl, 0, sizeof *fl);
            copyz(fl->name, a, sizeof fl->name);
            fl->nMap = map->index;
            fl->index = map->fieldCount++;
            fl->row = x - 1;
            fl->column = y - 1;
            fl->length = z;
            for (w = 0; flags[w]; w++)
                fl->flags |= flags[w] == 'r' ? 1 : flags[w] == 'w' ? 2 : flags[w] == 'a' ? 4 : 0;
        } else
            return lineno;
    }
    return 0;
}

/* the files loaded, in order: the definitions are theirs, loaded again when a monitored one changes */
typedef struct LOADED { char path[512]; struct timespec mtime; _TOPDEF *pdef; int maxdef, monitor; } LOADED;
static LOADED loads[16];
static int nloads;

static int load_all(void)
{
    _SCN **loaded = NULL;
    int i, n = 0, rc = 0, nsaved = napps;
    char saved[sizeof apps];
    FILE *f;
    memcpy(saved, apps, sizeof apps);
    napps = 0;
    for (i = 0; i < nloads && !rc; i++) {
        struct stat st;
        int before = n;
        if (!(f = fopen(loads[i].path, "r"))) {
            rc = -1;
            break;
        }
        if (!fstat(fileno(f), &st))
            loads[i].mtime = st.st_mtim;
        rc = parse_defs(f, loads[i].pdef, before + loads[i].maxdef, &loaded, &n);
        loads[i].pdef->nScn = n - before;
        fclose(f);
    }
    if (rc) {  /* the application groups' names go back with the definitions */
        free(loaded);
        memcpy(apps, saved, sizeof apps);
        napps = nsaved;
        return rc;
    }
    /* definitions handed out earlier stay valid: they are never freed */
    defs = loaded;
    ndefs = n;
    return 0;
}

static void check_changes(void)
{
    int i, changed = 0;
    struct stat st;
    for (i = 0; i < nloads; i++)
        if (loads[i].monitor && !stat(loads[i].path, &st) &&
            (st.st_mtim.tv_sec != loads[i].mtime.tv_sec || st.st_mtim.tv_nsec != loads[i].mtime.tv_nsec)) {
            loads[i].mtime = st.st_mtim;
            changed = 1;
        }
    if (changed && load_all())
        logline("SCREENS", "a changed definitions file does not parse: the definitions loaded before stay");
}

/* append: bit 0 adds to the definitions loaded, bit 1 loads the file again when it changes.
   Returns 0, the number of the line that doesn't parse, or -1 when the file can't be read. */
int LoadGroup(const char *pszFile, _TOPDEF *pdef, int maxdef, const char *pszGroup, int append)
{
    LOADED saved[16];
    int nsaved = nloads, rc;
    (void)pszGroup;
    pthread_mutex_lock(&lock);
    if (!attached)
        attach();  /* the SCREENS folder */
    memcpy(saved, loads, sizeof saved);
    if (!(append & 1))
        nloads = 0;
    if (nloads == 16) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    resolve(loads[nloads].path, sizeof loads[nloads].path, screensdir, pszFile);
    loads[nloads].pdef = pdef;
    loads[nloads].maxdef = maxdef;
    loads[nloads++].monitor = (append & 2) != 0;
    if ((rc = load_all())) {
        memcpy(loads, saved, sizeof saved);
        nloads = nsaved;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

_SCN *FindScreen(void *plink, const char *name, int appid)
{
    int i;
    _SCN *found = NULL;
    (void)plink;
    pthread_mutex_lock(&lock);
    check_changes();
    for (i = 0; i < ndefs && !found; i++)
        if (defs[i]->appID == appid && !strcmp(defs[i]->name, name))
            found = defs[i];
    pthread_mutex_unlock(&lock);
    return found;
}

static int recognised(_SESSION *s, _SCN *scn)
{
    int i, j;
    for (i = 0; i < scn->nRecog; i++) {
        RECOG *r = &scn->recog[i];
        for (j = 0; r->text[j]; j++) {
            int at = r->row * COLS + r->col + j;
            unsigned char ch = at < CELLS ? s->e.model[at][0] : 0;
            if ((ch ? ch : ' ') != (unsigned char)r->text[j])
                return 0;
        }
    }
    return 1;
}

/* the entry for a live screen that no loaded definition recognises: id 0, no names, no maps */
static _SCN blank;

static _SCN *current_scn(_WHCONTEXT *hwh)
{
    _SCN *deflt = NULL;
    _SESSION *s;
    int i;
    if (!(s = ctx_session(&hwh)))
        return NULL;
    check_changes();
    for (i = 0; i < ndefs; i++) {
        if (defs[i]->appID != hwh->appID)
            continue;
        if (defs[i]->flags & 4) {
            if (!deflt)
                deflt = defs[i];
        } else if (recognised(s, defs[i]))
            return defs[i];
    }
    return deflt ? deflt : &blank;
}

_SCN *getCurrentScn(_WHCONTEXT *hwh)
{
    _SCN *scn;
    pthread_mutex_lock(&lock);
    scn = current_scn(hwh);
    pthread_mutex_unlock(&lock);
    return scn;
}

_SCN *getCurrentMapScn(_WHCONTEXT *hwh)
{
    return getCurrentScn(hwh);
}

/* ---- mapped fields ---- */

_SMFIELD *FindFieldIndex(_SMAP *pmap, int index)
{
    return pmap && index >= 0 && index < pmap->fieldCount ? &pmap->pFields[index] : NULL;
}

_SMFIELD *FindField(_SMAP *pmap, const char *name)
{
    int i;
    for (i = 0; pmap && i < pmap->fieldCount; i++)
        if (!strcmp(pmap->pFields[i].name, name))
            return &pmap->pFields[i];
    return NULL;
}

static const char *shown_name(const _SCN *scn)
{
    return scn && scn->name[0] ? scn->name : "(not recognised)";
}

static const char *scn_name(_WHCONTEXT *hwh)
{
    return shown_name(current_scn(hwh));
}

void MapFindErrorCode(_WHCONTEXT *hwh, const char *pszMap, int rc, char *pszIn)
{
    static const char *what[] = { "error", "can't be read: the field has no read access",
                                  "can't be written: the field has no write access",
                                  "lies off the screen: row out of range" };
    pthread_mutex_lock(&lock);
    snprintf(pszIn, 256, "map %s on screen %s: field %s", pszMap, scn_name(hwh), what[rc >= 0 && rc < 4 ? rc : 0]);
    pthread_mutex_unlock(&lock);
}

void MapFindError(_WHCONTEXT *hwh, const char *pszMap, const char *pszField, char *pszIn)
{
    pthread_mutex_lock(&lock);
    snprintf(pszIn, 256, "map %s on screen %s: no field named %s", pszMap, scn_name(hwh), pszField);
    pthread_mutex_unlock(&lock);
}

void FormatFindMapError(const char *pszMap, _SCN *pScn, const char *pszField, char *pszIn)
{
    snprintf(pszIn, 256, "screen %s has no map named %s%s%s", shown_name(pScn),
             pszMap, pszField ? " for field " : "", pszField ? pszField : "");
}

void FormatFindMapErrorCode(const char *pszMap, _SCN *pScn, int rc, char *pszIn)
{
    snprintf(pszIn, 256, "screen %s has no map %s (index %d)", shown_name(pScn), pszMap, rc);
}

/* the field's text at row offset f->row, trimmed when press is set */
static int read_field(_SESSION *s, _SMFIELD *f, char *out, int l, int press)
{
    int at = f->row * COLS + f->column, i, n = 0;
    if (at < 0 || at + f->length > CELLS)
        return 3;
    for (i = 0; i < f->length && n < l - 1; i++) {
        unsigned char ch = s->e.model[at + i][0];
        out[n++] = (char)(ch && !is_attr(s, at + i) ? ch : ' ');
    }
    out[n] = 0;
    if (press) {
        char *p = trim(out);
        memmove(out, p, strlen(p) + 1);
    }
    return 0;
}

int GetFieldMapped(_WHCONTEXT *hwh, _SMFIELD *f, char *psz, int l, int press)
{
    _SESSION *s;
    int rc;
    pthread_mutex_lock(&lock);
    if (!(s = ctx_session(&hwh)))
        rc = 9;
    else if (!(f->flags & 1))
        rc = 1;
    else
        rc = read_field(s, f, psz, l, press);
    trace(hwh, "GetFieldMapped", f->name, rc);
    pthread_mutex_unlock(&lock);
    return rc;
}

int SetFieldMapped(_WHCONTEXT *hwh, _SMFIELD *f, const char *sz, int press)
{
    _SESSION *s;
    int rc = 0, at = f->row * COLS + f->column, i, n;
    char value[COLS * ROWS + 1];
    pthread_mutex_lock(&lock);
    copyz(value, press ? trim((char *)sz) : sz, sizeof value);
    n = (int)strlen(value);
    if (n > f->length)
        n = f->length;
    if (!(s = ctx_session(&hwh)))
        rc = 9;
    else if (!(f->flags & 2))
        rc = 2;
    else if (at < 0 || at + f->length > CELLS)
        rc = 3;
    else {
        int lead = (f->flags & 4) ? f->length - n : 0;
        for (i = 0; i < f->length; i++)
            s->e.model[at + i][0] = i < lead ? ' ' : i - lead < n ? (unsigned char)value[i - lead] : 0;
        render(s);
    }
    trace(hwh, "SetFieldMapped", f->name, rc);
    pthread_mutex_unlock(&lock);
    return rc;
}

/* ---- maps as XML and JSON ---- */

typedef struct OUT { char *p; int n, len; } OUT;

static void put(OUT *o, const char *s)
{
    int k = (int)strlen(s);
    if (o->len + k < o->n)
        memcpy(o->p + o->len, s, k + 1);
    o->len += k;
}

static void put_escaped(OUT *o, const char *s, int json)
{
    char one[8];
    for (; *s; s++) {
        if (json && (*s == '"' || *s == '\\'))
            snprintf(one, sizeof one, "\\%c", *s);
        else if (json && (unsigned char)*s < 32)
            snprintf(one, sizeof one, "\\u%04x", *s);
        else if (!json && (*s == '&' || *s == '<' || *s == '>' || *s == '"'))
            snprintf(one, sizeof one, "%s", *s == '&' ? "&amp;" : *s == '<' ? "&lt;" : *s == '>' ? "&gt;" : "&quot;");
        else
            one[0] = *s, one[1] = 0;
        put(o, one);
    }
}

/* opts[0]: as a row set, opts[1]: field compression, opts[2]: a line break after each row.
   frcOldPos: the stand-in's maps never float, so fields always stand where they are defined. */
static int gen_map(_WHCONTEXT *hwh, _SMAP *pm, int frcOldPos, const unsigned char *opts, char *pszOut, int nszOut, int json)
{
    OUT o = { pszOut, nszOut, 0 };
    _SESSION *s;
    char value[CELLS + 1], num[16];
    int r, i, k, rows = pm->multiRow ? pm->numRows : 1;
    int rowset = opts && opts[0], press = opts && opts[1], brk = opts && opts[2];
    (void)frcOldPos;
    pthread_mutex_lock(&lock);
    if (!(s = ctx_session(&hwh))) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    pszOut[0] = 0;
    put(&o, json ? "{\"map\":\"" : rowset ? "<rowset name=\"" : "<map name=\"");
    put_escaped(&o, pm->name, json);
    put(&o, json ? (pm->multiRow ? "\",\"rows\":[" : "\",\"fields\":") : "\">");
    for (r = 0; r < rows; r++) {
        put(&o, json ? (r ? ",{" : "{") : rowset ? "<row>" : "");
        for (i = k = 0; i < pm->fieldCount; i++) {
            _SMFIELD f = pm->pFields[i];
            f.row += r * pm->rowHeight;
            if (!(f.flags & 1) || read_field(s, &f, value, sizeof value, press))
                continue;
            if (json) {
                put(&o, k++ ? ",\"" : "\"");
                put_escaped(&o, f.name, 1);
                put(&o, "\":\"");
                put_escaped(&o, value, 1);
                put(&o, "\"");
                continue;
            }
            put(&o, "<field name=\"");
            put(&o, f.name);
            if (pm->multiRow && !rowset) {
                snprintf(num, sizeof num, "%d", r + 1);
                put(&o, "\" row=\"");
                put(&o, num);
            }
            if (press && !value[0]) {
                put(&o, "\"/>");
                continue;
            }
            put(&o, "\">");
            put_escaped(&o, value, 0);
            put(&o, "</field>");
        }
        put(&o, json ? "}" : rowset ? "</row>" : "");
        if (brk && !json)
            put(&o, "\n");
    }
    put(&o, json ? (pm->multiRow ? "]}" : "}") : rowset ? "</rowset>" : "</map>");
    pthread_mutex_unlock(&lock);
    return o.len < nszOut ? 0 : o.len + 1;
}

int GenMapToXML(_WHCONTEXT *hwh, _SMAP *pm, int frcOldPos, unsigned char *sz, char *pszOut, int nszOut)
{
    return gen_map(hwh, pm, frcOldPos, sz, pszOut, nszOut, 0);
}

int GenMapToJSON(_WHCONTEXT *hwh, _SMAP *pm, int frcOldPos, unsigned char *sz, char *pszOut, int nszOut)
{
    return gen_map(hwh, pm, frcOldPos, sz, pszOut, nszOut, 1);
}
