/*
 * Stand-in for the COM runtime's CoCreateInstance and for the native flash engine and report
 * servers, so that the interop library's coclasses run under Mono on Linux. It flashes nothing:
 * it reads the firmware file, tells the registered IFlashProgress sinks what a flash of that file
 * would report, and remembers each node with the firmware's version.
 * Build: cc -shared -fPIC -o stubs/libole32.so stubs/ole32.c; run with LD_LIBRARY_PATH=stubs.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef int16_t VARIANT_BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define E_CALRIVO_WAIT_TIMEOUT_RESPONSE ((HRESULT)0x800FA001)

enum { ActionAnalyze = 1, ActionFlash = 3, ActionFinished = 4, ActionRemoved = 6 };
enum { ProgressAnalyze = 1, ProgressInstrument = 4, ProgressRestart = 5, ProgressVerify = 6,
       ProgressComplete = 7, ProgressOnline = 9 };
enum { StageTransfer = 1, StageBurn = 2, StageImageComplete = 3, StageComplete = 4 };

typedef struct { WCHAR type; int32_t major, sub, steps; } InstrumentVersion;
typedef struct {
    WCHAR sSnpNode[128], sDeviceName[256], sFirmware[256], sFI[128];
    int32_t nFI, nSerial, nHW, nNetwork;
} FlashItem;
typedef struct {
    WCHAR sSnpNode[128], sFI[128];
    int32_t nFI, progress, action, stage;
    WCHAR sFilename[256];
    int32_t nFileSize, nFilePosition, nFileProgramType, nFileCount, nFileIndex, nTaskCount, nTaskIndex;
} FlashProgressItem;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_FlashEngineClass = { 0x2CFDD169, 0xE80F, 0x4F8A, { 0x95, 0x27, 0x19, 0x71, 0x7A, 0x87, 0xFA, 0xE3 } };
static const GUID IID_IFlashEngine = { 0xACF4B727, 0xD7A9, 0x415B, { 0x91, 0x6E, 0xEF, 0xD1, 0x18, 0x46, 0x19, 0x25 } };
static const GUID CLSID_FlashReportClass = { 0x07410FF9, 0x11D3, 0x4FB8, { 0xBD, 0xA3, 0x4C, 0x04, 0x2B, 0x1B, 0xEC, 0xDA } };
static const GUID IID_IFlashReport = { 0x9C30FCE7, 0x875B, 0x4065, { 0xB2, 0x09, 0x9C, 0x82, 0x2E, 0x2A, 0x3A, 0x4D } };

/* An IUnknown pointer: its first word points at its vtable. */
typedef struct Unknown { void **vtbl; } Unknown;
typedef HRESULT (*QueryInterfaceFn)(Unknown *, const GUID *, void **);
typedef uint32_t (*RefFn)(Unknown *);
typedef HRESULT (*SatelliteInfoFn)(Unknown *, int32_t, int32_t, int32_t, FlashItem);
typedef HRESULT (*UpdateProgressFn)(Unknown *, int32_t, FlashProgressItem);
typedef HRESULT (*PingFn)(Unknown *);

typedef struct { WCHAR name[128]; char version[128]; } Node;
typedef struct { int32_t cookie; Unknown *sink; } Sink;

typedef struct {
    void **vtbl;
    uint32_t refs;
    const GUID *iid;
    /* engine */
    int initialized;
    WCHAR firmware[256];
    char version[128];
    long length;
    FILE *log;
    Sink sinks[32];
    int sinkCount, nextCookie;
    Node nodes[64];
    int nodeCount;
    /* report */
    FILE *report;
} Object;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static void wcopy(WCHAR *to, const WCHAR *from, size_t size)
{
    size_t n = 0;
    for (; from[n] && n + 1 < size; n++) to[n] = from[n];
    to[n] = 0;
}

static void wfromascii(WCHAR *to, const char *from, size_t size)
{
    size_t n = 0;
    for (; from[n] && n + 1 < size; n++) to[n] = (unsigned char)from[n];
    to[n] = 0;
}

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf8(const WCHAR *s)
{
    char *out = malloc(wlen(s) * 3 + 1), *p = out;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* A BSTR as Mono frees it: the byte length in the 4 bytes before the characters. */
static WCHAR *bstr(const WCHAR *s)
{
    size_t n = wlen(s);
    uint32_t *block = malloc(4 + 2 * (n + 1));
    block[0] = (uint32_t)(2 * n);
    memcpy(block + 1, s, 2 * (n + 1));
    return (WCHAR *)(block + 1);
}

/* Reads a firmware file: its first line is its version, its length what gets flashed. */
static HRESULT read_firmware(const WCHAR *path, char *version, long *length)
{
    char *name = utf8(path);
    FILE *f = fopen(name, "rb");
    free(name);
    if (!f) return E_FILE_NOT_FOUND;
    if (!fgets(version, 128, f)) version[0] = 0;
    version[strcspn(version, "\r\n")] = 0;
    fseek(f, 0, SEEK_END);
    *length = ftell(f);
    fclose(f);
    return S_OK;
}

/* Appends "call node arguments" to flash.log; node may be NULL, format gives the arguments. */
static void log_call(Object *e, const char *call, const WCHAR *node, const char *format, ...)
{
    va_list args;
    if (!e->log) return;
    fputs(call, e->log);
    if (node) {
        char *name = utf8(node);
        fprintf(e->log, " %s", name);
        free(name);
    }
    va_start(args, format);
    vfprintf(e->log, format, args);
    va_end(args);
    fputc('\n', e->log);
    fflush(e->log);
}

static Node *find_node(Object *e, const WCHAR *name)
{
    for (int i = 0; i < e->nodeCount; i++)
        if (wlen(e->nodes[i].name) == wlen(name) && !memcmp(e->nodes[i].name, name, 2 * wlen(name)))
            return &e->nodes[i];
    return NULL;
}

static void progress_item(FlashProgressItem *p, const WCHAR *node, const FlashItem *item)
{
    memset(p, 0, sizeof *p);
    wcopy(p->sSnpNode, node, 128);
    if (item) {
        wcopy(p->sFI, item->sFI, 128);
        p->nFI = item->nFI;
    }
}

static void update(Object *e, int32_t action, FlashProgressItem *p, int32_t progress, int32_t stage)
{
    p->action = action;
    p->progress = progress;
    p->stage = stage;
    for (int i = 0; i < e->sinkCount; i++)
        ((UpdateProgressFn)e->sinks[i].sink->vtbl[4])(e->sinks[i].sink, action, *p);
}

/* Flashes the initialized firmware onto a node, telling every sink, and then holds the node. */
static HRESULT flash(Object *e, const WCHAR *node, int32_t nFI, int32_t nSerial, int32_t nNetwork)
{
    FlashItem item;
    FlashProgressItem p;
    Node *held;
    if (!e->initialized) return E_UNEXPECTED;
    memset(&item, 0, sizeof item);
    wcopy(item.sSnpNode, node, 128);
    wcopy(item.sFirmware, e->firmware, 256);
    if (nFI) {
        char fi[32];
        sprintf(fi, "FI%d", nFI);
        wfromascii(item.sFI, fi, 128);
    }
    item.nFI = nFI;
    item.nSerial = nSerial;
    item.nNetwork = nNetwork;
    for (int i = 0; i < e->sinkCount; i++)
        ((SatelliteInfoFn)e->sinks[i].sink->vtbl[3])(e->sinks[i].sink, 1, 0, ActionAnalyze, item);
    progress_item(&p, node, &item);
    update(e, ActionAnalyze, &p, ProgressAnalyze, 0);
    wcopy(p.sFilename, e->firmware, 256);
    p.nFileSize = (int32_t)e->length;
    p.nFileCount = 1;
    do {
        p.nFilePosition = p.nFileSize - p.nFilePosition > 4096 ? p.nFilePosition + 4096 : p.nFileSize;
        update(e, ActionFlash, &p, ProgressInstrument, StageTransfer);
    } while (p.nFilePosition < p.nFileSize);
    update(e, ActionFlash, &p, ProgressInstrument, StageBurn);
    update(e, ActionFlash, &p, ProgressVerify, StageImageComplete);
    update(e, ActionFinished, &p, ProgressComplete, StageComplete);
    held = find_node(e, node);
    if (!held && e->nodeCount < 64) {
        held = &e->nodes[e->nodeCount++];
        wcopy(held->name, node, 128);
    }
    if (held) strcpy(held->version, e->version);
    return S_OK;
}

static HRESULT start_named(Object *e, const char *name, int32_t nFI, int32_t nSerial, int32_t nNetwork, WCHAR **result)
{
    WCHAR node[128];
    HRESULT hr;
    wfromascii(node, name, 128);
    hr = flash(e, node, nFI, nSerial, nNetwork);
    if (hr == S_OK) *result = bstr(node);
    return hr;
}

static HRESULT stop(Object *e, const WCHAR *name)
{
    Node *node = find_node(e, name);
    FlashProgressItem p;
    if (!node) return E_CALRIVO_WAIT_TIMEOUT_RESPONSE;
    progress_item(&p, name, NULL);
    update(e, ActionRemoved, &p, 0, 0);
    *node = e->nodes[--e->nodeCount];
    return S_OK;
}

static HRESULT stop_named(Object *e, const char *name)
{
    WCHAR node[128];
    wfromascii(node, name, 128);
    return stop(e, node);
}

static void release_sinks(Object *e)
{
    for (int i = 0; i < e->sinkCount; i++)
        ((RefFn)e->sinks[i].sink->vtbl[2])(e->sinks[i].sink);
    e->sinkCount = 0;
}

/* IUnknown */
static HRESULT QueryInterface(Object *o, const GUID *iid, void **ppv)
{
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, o->iid, sizeof *iid)) {
        *ppv = NULL;
        return E_NOINTERFACE;
    }
    o->refs++;
    *ppv = o;
    return S_OK;
}

static uint32_t AddRef(Object *o) { return ++o->refs; }

static uint32_t Release(Object *o)
{
    /* Sinks still registered are not released here: Close and RemoveCallback release them,
       and when the runtime finalizes the last reference their wrappers may already be gone. */
    if (--o->refs) return o->refs;
    if (o->log) fclose(o->log);
    if (o->report) fclose(o->report);
    free(o);
    return 0;
}

/* IFlashEngine */
static HRESULT Initialize(Object *e, const WCHAR *firmware, const WCHAR *logDirectory)
{
    char *dir, *path;
    HRESULT hr = read_firmware(firmware, e->version, &e->length);
    if (hr != S_OK) return hr;
    dir = utf8(logDirectory);
    path = malloc(strlen(dir) + 16);
    sprintf(path, "%s/flash.log", dir);
    if (e->log) fclose(e->log);
    e->log = fopen(path, "a");
    free(path);
    if (!e->log) {
        free(dir);
        return E_FILE_NOT_FOUND;
    }
    wcopy(e->firmware, firmware, 256);
    e->initialized = 1;
    log_call(e, "Initialize", firmware, " %s", dir);
    free(dir);
    return S_OK;
}

static HRESULT StartNode2(Object *e, const WCHAR *node, VARIANT_BOOL ignoreBatteryStatus, VARIANT_BOOL setRealTimeClock)
{
    log_call(e, "StartNode2", node, " %d %d", ignoreBatteryStatus != 0, setRealTimeClock != 0);
    return flash(e, node, 0, 0, 0);
}

static HRESULT StartNode(Object *e, const WCHAR *node, VARIANT_BOOL ignoreBatteryStatus)
{
    log_call(e, "StartNode", node, " %d", ignoreBatteryStatus != 0);
    return flash(e, node, 0, 0, 0);
}

static HRESULT StartNetwork(Object *e, int32_t nNetworkId, VARIANT_BOOL ignoreBatteryStatus, WCHAR **result)
{
    char name[32];
    log_call(e, "StartNetwork", NULL, " %d %d", nNetworkId, ignoreBatteryStatus != 0);
    sprintf(name, "NET%d", nNetworkId);
    return start_named(e, name, 0, 0, nNetworkId, result);
}

static HRESULT StartNetworkEx(Object *e, int32_t nNetworkId, int32_t nFI, int32_t nSerial, VARIANT_BOOL ignoreBatteryStatus, WCHAR **result)
{
    char name[64];
    log_call(e, "StartNetworkEx", NULL, " %d %d %d %d", nNetworkId, nFI, nSerial, ignoreBatteryStatus != 0);
    sprintf(name, "NET%d-FI%d-%d", nNetworkId, nFI, nSerial);
    return start_named(e, name, nFI, nSerial, nNetworkId, result);
}

static HRESULT StartInterface(Object *e, int32_t nFI, int32_t nSerial, VARIANT_BOOL ignoreBatteryStatus, WCHAR **result)
{
    char name[64];
    log_call(e, "StartInterface", NULL, " %d %d %d", nFI, nSerial, ignoreBatteryStatus != 0);
    sprintf(name, "FI%d-%d", nFI, nSerial);
    return start_named(e, name, nFI, nSerial, 0, result);
}

static HRESULT StopNode(Object *e, const WCHAR *node)
{
    log_call(e, "StopNode", node, "");
    return stop(e, node);
}

static HRESULT StopNetwork(Object *e, int32_t nNetworkId)
{
    char name[32];
    log_call(e, "StopNetwork", NULL, " %d", nNetworkId);
    sprintf(name, "NET%d", nNetworkId);
    return stop_named(e, name);
}

static HRESULT StopInterface(Object *e, int32_t nFI, int32_t nSerial)
{
    char name[64];
    log_call(e, "StopInterface", NULL, " %d %d", nFI, nSerial);
    sprintf(name, "FI%d-%d", nFI, nSerial);
    return stop_named(e, name);
}

static HRESULT CheckClose(Object *e)
{
    log_call(e, "CheckClose", NULL, "");
    for (int i = 0; i < e->sinkCount; i++)
        ((PingFn)e->sinks[i].sink->vtbl[5])(e->sinks[i].sink);
    return S_OK;
}

static HRESULT Close(Object *e)
{
    log_call(e, "Close", NULL, "");
    release_sinks(e);
    if (e->log) fclose(e->log);
    e->log = NULL;
    return S_OK;
}

static HRESULT AddCallback(Object *e, const GUID *riid, Unknown *pCallback, int32_t *cookie)
{
    void *sink;
    HRESULT hr;
    log_call(e, "AddCallback", NULL, "");
    if (e->sinkCount == 32) return E_INVALIDARG;
    hr = ((QueryInterfaceFn)pCallback->vtbl[0])(pCallback, riid, &sink);
    if (hr != S_OK) return hr;
    e->sinks[e->sinkCount].cookie = *cookie = ++e->nextCookie;
    e->sinks[e->sinkCount++].sink = sink;
    return S_OK;
}

static HRESULT RemoveCallback(Object *e, int32_t nCookie)
{
    log_call(e, "RemoveCallback", NULL, " %d", nCookie);
    for (int i = 0; i < e->sinkCount; i++) {
        if (e->sinks[i].cookie != nCookie) continue;
        ((RefFn)e->sinks[i].sink->vtbl[2])(e->sinks[i].sink);
        memmove(&e->sinks[i], &e->sinks[i + 1], (--e->sinkCount - i) * sizeof(Sink));
        return S_OK;
    }
    return E_INVALIDARG;
}

static HRESULT RetryFailed(Object *e, const WCHAR *node)
{
    log_call(e, "RetryFailed", node, "");
    return flash(e, node, 0, 0, 0);
}

static HRESULT RestartNode(Object *e, const WCHAR *node)
{
    FlashProgressItem p;
    log_call(e, "RestartNode", node, "");
    if (!find_node(e, node)) return E_CALRIVO_WAIT_TIMEOUT_RESPONSE;
    progress_item(&p, node, NULL);
    update(e, ActionFlash, &p, ProgressRestart, 0);
    update(e, ActionFinished, &p, ProgressOnline, 0);
    return S_OK;
}

static HRESULT GetFirmwareVersion(Object *e, const WCHAR *firmware, WCHAR **result)
{
    char version[128];
    WCHAR text[128];
    long length;
    HRESULT hr;
    log_call(e, "GetFirmwareVersion", firmware, "");
    hr = read_firmware(firmware, version, &length);
    if (hr != S_OK) return hr;
    wfromascii(text, version, 128);
    *result = bstr(text);
    return S_OK;
}

static HRESULT GetInstrumentFirmwareVersion(Object *e, const WCHAR *node, InstrumentVersion *result)
{
    char type = 0;
    Node *held = find_node(e, node);
    log_call(e, "GetInstrumentFirmwareVersion", node, "");
    if (!held) return E_CALRIVO_WAIT_TIMEOUT_RESPONSE;
    memset(result, 0, sizeof *result);
    sscanf(held->version, "%c%d.%d.%d", &type, &result->major, &result->sub, &result->steps);
    result->type = (unsigned char)type;
    return S_OK;
}

/* IFlashReport */
static HRESULT WriteReportLine(Object *r, const WCHAR *sSource, int32_t nFlags, FILETIME ftTime, int32_t eSeverity, const WCHAR *sMessage)
{
    uint64_t ticks = (uint64_t)ftTime.dwHighDateTime << 32 | ftTime.dwLowDateTime;
    time_t seconds = (time_t)(ticks / 10000000 - 11644473600ULL);
    char when[32], *source, *message;
    if (!r->report) return E_UNEXPECTED;
    strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", gmtime(&seconds));
    source = utf8(sSource);
    message = utf8(sMessage);
    fprintf(r->report, "%s\t%d\t%d\t%s\t%s\n", when, eSeverity, nFlags, source, message);
    fflush(r->report);
    free(source);
    free(message);
    return S_OK;
}

static HRESULT StartReport(Object *r)
{
    if (r->report) fclose(r->report);
    r->report = fopen("flash-report.txt", "w");
    return r->report ? S_OK : E_FILE_NOT_FOUND;
}

static HRESULT StopReport(Object *r)
{
    if (r->report) fclose(r->report);
    r->report = NULL;
    return S_OK;
}

static void *EngineVtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)Initialize, (void *)StartNode, (void *)StartNetwork, (void *)StartNetworkEx,
    (void *)StartInterface, (void *)StopNode, (void *)StopNetwork, (void *)StopInterface,
    (void *)CheckClose, (void *)Close, (void *)AddCallback, (void *)RemoveCallback,
    (void *)RetryFailed, (void *)RestartNode, (void *)GetFirmwareVersion,
    (void *)GetInstrumentFirmwareVersion, (void *)StartNode2,
};

static void *ReportVtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)WriteReportLine, (void *)StartReport, (void *)StopReport,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **ppv)
{
    Object *o;
    HRESULT hr;
    (void)outer;
    (void)context;
    *ppv = NULL;
    if (!memcmp(clsid, &CLSID_FlashEngineClass, sizeof *clsid)) {
        o = calloc(1, sizeof *o);
        o->vtbl = EngineVtbl;
        o->iid = &IID_IFlashEngine;
    } else if (!memcmp(clsid, &CLSID_FlashReportClass, sizeof *clsid)) {
        o = calloc(1, sizeof *o);
        o->vtbl = ReportVtbl;
        o->iid = &IID_IFlashReport;
    } else {
        return REGDB_E_CLASSNOTREG;
    }
    o->refs = 1;
    hr = QueryInterface(o, iid, ppv);
    Release(o);
    return hr;
}
