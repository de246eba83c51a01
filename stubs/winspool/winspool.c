/* Stand-in for the Windows print spooler (winspool.drv) and the few other Win32 calls that Print
 * Distributor makes (shell32, kernel32, iphlpapi, shlwapi, advapi32), over the store of store.c.
 * Mono maps the Windows library names here with dllmap; it reads a call's last error from errno,
 * so a failing call sets errno to the Win32 error code. Strings are UTF-16, as Windows passes them. */
#define _GNU_SOURCE
#include "store.h"

#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_NOT_SUPPORTED 50
#define ERROR_LOGON_FAILURE 1326
#define ERROR_UNKNOWN_PORT 1796
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_ALREADY_EXISTS 1802
#define ERROR_INVALID_PRINTER_COMMAND 1803
#define ERROR_PRINTER_NOT_FOUND 3012

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

/* ---- strings ---- */

static char *u8(const WCHAR *w)
{
    static __thread char buffers[8][1024];
    static __thread int next;
    char *out = buffers[next++ % 8], *o = out;
    if (!w) {
        *out = 0;
        return out;
    }
    for (; *w && o < out + 1019; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800)
            *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
        else
            *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
    }
    *o = 0;
    return out;
}

/* Writes UTF-8 as UTF-16 (when out is not NULL); returns the number of WCHARs with the terminator. */
static size_t to_w(const char *s, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0)
            c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F), p += 3;
        else if (c >= 0xE0)
            c = (c & 0xF) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F), p += 2;
        else if (c >= 0xC0)
            c = (c & 0x1F) << 6 | (p[0] & 0x3F), p += 1;
        if (c >= 0x10000) {
            if (out)
                out[n] = 0xD800 + ((c - 0x10000) >> 10), out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            n += 2;
        } else {
            if (out)
                out[n] = c;
            n++;
        }
    }
    if (out)
        out[n] = 0;
    return n + 1;
}

char *winspool_u8(const WCHAR *w)
{
    return u8(w);
}

size_t winspool_to_w(const char *s, WCHAR *out)
{
    return to_w(s, out);
}

/* Packs fixed structures at the start of a caller's buffer and their strings after them, as
 * Windows does. With no base it only measures. */
typedef struct {
    unsigned char *base;
    size_t used;
} packer_t;

static void *pack_fixed(packer_t *p, size_t size)
{
    void *at = p->base ? p->base + p->used : NULL;
    p->used += size;
    return at;
}

static WCHAR *pack_str(packer_t *p, const char *s)
{
    size_t n = to_w(s, NULL);
    WCHAR *at = p->base ? (WCHAR *)(p->base + p->used) : NULL;
    if (at)
        to_w(s, at);
    p->used += n * sizeof(WCHAR);
    return at;
}

/* Runs fill twice, once to measure and once to write; follows the Win32 buffer protocol. */
typedef void (*fill_t)(packer_t *, void *state, DWORD *returned);

static BOOL pack(fill_t fill, void *state, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    packer_t measure = { NULL, 0 };
    DWORD count = 0;
    fill(&measure, state, &count);
    if (needed)
        *needed = measure.used;
    if (!buffer || size < measure.used) {
        if (returned)
            *returned = 0;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    packer_t write = { buffer, 0 };
    fill(&write, state, &count);
    if (returned)
        *returned = count;
    errno = 0;
    return 1;
}

/* ---- handles ---- */

enum { H_PRINTER = 1, H_SERVER, H_XCV_MONITOR, H_XCV_PORT };

typedef struct {
    int kind;
    char name[NAME_LEN];
    uint32_t job;
    FILE *data;
} handle_t;

typedef struct {
    WCHAR *pDatatype;
    void *pDevMode;
    DWORD DesiredAccess;
} PRINTER_DEFAULTS;

BOOL OpenPrinterW(const WCHAR *name, handle_t **handle, PRINTER_DEFAULTS *defaults)
{
    const char *n = u8(name);
    handle_t h = { 0 };
    if (!name || !*n) {
        h.kind = H_SERVER;
    } else if (strncmp(n, ",XcvMonitor ", 12) == 0) {
        h.kind = H_XCV_MONITOR;
    } else if (strncmp(n, ",XcvPort ", 9) == 0) {
        store_lock();
        port_t *ports;
        int count = ports_load(&ports), found = port_find(ports, count, n + 9);
        free(ports);
        store_unlock();
        if (found < 0)
            return fail(ERROR_UNKNOWN_PORT);
        h.kind = H_XCV_PORT;
        snprintf(h.name, NAME_LEN, "%s", n + 9);
    } else {
        store_lock();
        printer_t *printers;
        int count = printers_load(&printers), found = printer_find(printers, count, n);
        free(printers);
        store_unlock();
        if (found < 0)
            return fail(ERROR_INVALID_PRINTER_NAME);
        h.kind = H_PRINTER;
        snprintf(h.name, NAME_LEN, "%s", n);
    }
    *handle = malloc(sizeof h);
    **handle = h;
    errno = 0;
    return 1;
}

BOOL ClosePrinter(handle_t *h)
{
    if (!h)
        return fail(ERROR_INVALID_HANDLE);
    if (h->data)
        fclose(h->data);
    free(h);
    return 1;
}

/* ---- printers ---- */

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    WCHAR *pPrinterName, *pPortName;
    DWORD Attributes, DeviceNotSelectedTimeout, TransmissionRetryTimeout;
} PRINTER_INFO_5;

typedef struct {
    printer_t *printers;
    int count;
    DWORD level;
} printer_list_t;

static DWORD job_count(const char *printer)
{
    job_t *jobs;
    int count = jobs_load(printer, &jobs);
    free(jobs);
    return count;
}

static void fill_printer(packer_t *p, DWORD level, const printer_t *printer, void *at)
{
    if (level == 2) {
        PRINTER_INFO_2 info = { 0 };
        info.pServerName = NULL;
        info.pPrinterName = pack_str(p, printer->name);
        info.pShareName = pack_str(p, "");
        info.pPortName = pack_str(p, printer->port);
        info.pDriverName = pack_str(p, printer->driver);
        info.pComment = pack_str(p, "");
        info.pLocation = pack_str(p, "");
        info.pSepFile = pack_str(p, "");
        info.pPrintProcessor = pack_str(p, "winprint");
        info.pDatatype = pack_str(p, "RAW");
        info.pParameters = pack_str(p, "");
        info.Attributes = printer->attributes;
        info.Priority = info.DefaultPriority = 1;
        info.Status = printer->status;
        info.cJobs = job_count(printer->name);
        if (at)
            memcpy(at, &info, sizeof info);
    } else {
        PRINTER_INFO_5 info = { 0 };
        info.pPrinterName = pack_str(p, printer->name);
        info.pPortName = pack_str(p, printer->port);
        info.Attributes = printer->attributes;
        if (at)
            memcpy(at, &info, sizeof info);
    }
}

static size_t printer_info_size(DWORD level)
{
    return level == 2 ? sizeof(PRINTER_INFO_2) : sizeof(PRINTER_INFO_5);
}

static void fill_printers(packer_t *p, void *state, DWORD *returned)
{
    printer_list_t *list = state;
    unsigned char *array = pack_fixed(p, list->count * printer_info_size(list->level));
    for (int i = 0; i < list->count; i++)
        fill_printer(p, list->level, &list->printers[i], array ? array + i * printer_info_size(list->level) : NULL);
    *returned = list->count;
}

BOOL EnumPrintersW(DWORD flags, const WCHAR *name, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    if (level != 2 && level != 5)
        return fail(ERROR_INVALID_LEVEL);
    store_lock();
    printer_list_t list = { NULL, 0, level };
    list.count = printers_load(&list.printers);
    BOOL ok = pack(fill_printers, &list, buffer, size, needed, returned);
    free(list.printers);
    store_unlock();
    return ok;
}

/* Loads the printers, finds the handle's printer, and leaves the store locked when it is found. */
static int find_printer(handle_t *h, printer_t **printers, int *count)
{
    if (!h || h->kind != H_PRINTER)
        return fail(ERROR_INVALID_HANDLE), -1;
    store_lock();
    *count = printers_load(printers);
    int index = printer_find(*printers, *count, h->name);
    if (index < 0) {
        free(*printers);
        store_unlock();
        return fail(ERROR_INVALID_PRINTER_NAME), -1;
    }
    return index;
}

BOOL GetPrinterW(handle_t *h, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed)
{
    printer_t *printers;
    int count, index = find_printer(h, &printers, &count);
    if (index < 0)
        return 0;
    printer_list_t list = { &printers[index], 1, level };
    BOOL ok = level == 2 || level == 5 ? pack(fill_printers, &list, buffer, size, needed, NULL) : fail(ERROR_INVALID_LEVEL);
    free(printers);
    store_unlock();
    return ok;
}

static void purge(const char *printer)
{
    job_t *jobs;
    int count = jobs_load(printer, &jobs);
    for (int i = 0; i < count; i++)
        job_delete(jobs[i].id);
    free(jobs);
}

BOOL SetPrinterW(handle_t *h, DWORD level, PRINTER_INFO_2 *info, DWORD command)
{
    printer_t *printers;
    int count, index = find_printer(h, &printers, &count);
    if (index < 0)
        return 0;
    printer_t *printer = &printers[index];
    BOOL ok = 1;
    int resume = 0;
    if (level == 2 && info) {
        const char *name = u8(info->pPrinterName);
        if (*name && strcmp(name, printer->name) != 0) {
            if (printer_find(printers, count, name) >= 0) {
                ok = fail(ERROR_PRINTER_ALREADY_EXISTS);
            } else {
                job_t *jobs;
                int jobs_count = jobs_load(printer->name, &jobs);
                for (int i = 0; i < jobs_count; i++) {
                    snprintf(jobs[i].printer, NAME_LEN, "%s", name);
                    job_save(&jobs[i]);
                }
                free(jobs);
                snprintf(printer->name, NAME_LEN, "%s", name);
                snprintf(h->name, NAME_LEN, "%s", name);
            }
        }
        if (ok && info->pPortName)
            snprintf(printer->port, NAME_LEN, "%s", u8(info->pPortName));
        if (ok && info->pDriverName)
            snprintf(printer->driver, NAME_LEN, "%s", u8(info->pDriverName));
        if (ok)
            printer->attributes = info->Attributes;
    } else if (level == 0) {
        switch (command) {
        case 1: printer->status |= PRINTER_STATUS_PAUSED; break;
        case 2: printer->status &= ~(PRINTER_STATUS_PAUSED | PRINTER_STATUS_ERROR); resume = 1; break;
        case 3: purge(printer->name); break;
        default: ok = fail(ERROR_INVALID_PRINTER_COMMAND);
        }
    } else {
        ok = fail(ERROR_INVALID_LEVEL);
    }
    if (ok)
        printers_save(printers, count);
    char name[NAME_LEN];
    snprintf(name, NAME_LEN, "%s", printer->name);
    free(printers);
    store_unlock();
    if (resume)
        deliver_jobs(name);
    return ok;
}

handle_t *AddPrinterW(const WCHAR *server, DWORD level, PRINTER_INFO_2 *info)
{
    if (level != 2 || !info)
        return fail(ERROR_INVALID_LEVEL), NULL;
    store_lock();
    printer_t *printers;
    int count = printers_load(&printers);
    const char *name = u8(info->pPrinterName), *port = u8(info->pPortName), *driver = u8(info->pDriverName);
    port_t *ports;
    int port_count = ports_load(&ports), port_found = port_find(ports, port_count, port);
    free(ports);
    char (*drivers)[NAME_LEN];
    int driver_count = drivers_load(&drivers), driver_found = 0;
    for (int i = 0; i < driver_count; i++)
        driver_found |= strcmp(drivers[i], driver) == 0;
    free(drivers);
    int error = printer_find(printers, count, name) >= 0 ? ERROR_PRINTER_ALREADY_EXISTS
              : !*name ? ERROR_INVALID_PRINTER_NAME
              : port_found < 0 ? ERROR_UNKNOWN_PORT
              : !driver_found ? 1797 /* ERROR_UNKNOWN_PRINTER_DRIVER */ : 0;
    if (!error) {
        printers = realloc(printers, (count + 1) * sizeof(printer_t));
        printer_t *p = &printers[count++];
        memset(p, 0, sizeof *p);
        snprintf(p->name, NAME_LEN, "%s", name);
        snprintf(p->port, NAME_LEN, "%s", port);
        snprintf(p->driver, NAME_LEN, "%s", driver);
        p->attributes = info->Attributes;
        printers_save(printers, count);
    }
    free(printers);
    store_unlock();
    if (error)
        return fail(error), NULL;
    handle_t *h = calloc(1, sizeof(handle_t));
    h->kind = H_PRINTER;
    snprintf(h->name, NAME_LEN, "%s", name);
    errno = 0;
    return h;
}

BOOL DeletePrinter(handle_t *h)
{
    printer_t *printers;
    int count, index = find_printer(h, &printers, &count);
    if (index < 0)
        return 0;
    purge(printers[index].name);
    memmove(&printers[index], &printers[index + 1], (count - index - 1) * sizeof(printer_t));
    printers_save(printers, count - 1);
    free(printers);
    store_unlock();
    return 1;
}

BOOL GetDefaultPrinterW(WCHAR *buffer, DWORD *size)
{
    char name[NAME_LEN];
    store_lock();
    default_printer(name, sizeof name);
    store_unlock();
    if (!*name)
        return fail(ERROR_FILE_NOT_FOUND);
    DWORD n = to_w(name, NULL);
    if (!buffer || *size < n) {
        *size = n;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    to_w(name, buffer);
    *size = n;
    return 1;
}

/* ---- drivers and ports ---- */

typedef struct {
    DWORD cVersion;
    WCHAR *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile;
} DRIVER_INFO_2;

typedef struct {
    char (*names)[NAME_LEN];
    int count;
} name_list_t;

static void fill_drivers(packer_t *p, void *state, DWORD *returned)
{
    name_list_t *list = state;
    DRIVER_INFO_2 *array = pack_fixed(p, list->count * sizeof(DRIVER_INFO_2));
    for (int i = 0; i < list->count; i++) {
        DRIVER_INFO_2 info = { 3, pack_str(p, list->names[i]), pack_str(p, "Windows x64"), pack_str(p, ""), pack_str(p, ""), pack_str(p, "") };
        if (array)
            array[i] = info;
    }
    *returned = list->count;
}

BOOL EnumPrinterDriversW(const WCHAR *server, const WCHAR *environment, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    if (level != 2)
        return fail(ERROR_INVALID_LEVEL);
    store_lock();
    name_list_t list;
    list.count = drivers_load(&list.names);
    BOOL ok = pack(fill_drivers, &list, buffer, size, needed, returned);
    free(list.names);
    store_unlock();
    return ok;
}

static void fill_ports(packer_t *p, void *state, DWORD *returned)
{
    name_list_t *list = state;
    WCHAR **array = pack_fixed(p, list->count * sizeof(WCHAR *));
    for (int i = 0; i < list->count; i++) {
        WCHAR *name = pack_str(p, list->names[i]);
        if (array)
            array[i] = name;
    }
    *returned = list->count;
}

BOOL EnumPortsW(const WCHAR *server, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    if (level != 1)
        return fail(ERROR_INVALID_LEVEL);
    store_lock();
    port_t *ports;
    name_list_t list;
    list.count = ports_load(&ports);
    list.names = calloc(list.count + 1, NAME_LEN);
    for (int i = 0; i < list.count; i++)
        snprintf(list.names[i], NAME_LEN, "%s", ports[i].name);
    BOOL ok = pack(fill_ports, &list, buffer, size, needed, returned);
    free(list.names);
    free(ports);
    store_unlock();
    return ok;
}

static BOOL add_port(const char *name, const char *host, DWORD number)
{
    store_lock();
    port_t *ports;
    int count = ports_load(&ports);
    BOOL ok = port_find(ports, count, name) < 0 && *name;
    if (ok) {
        ports = realloc(ports, (count + 1) * sizeof(port_t));
        memset(&ports[count], 0, sizeof(port_t));
        snprintf(ports[count].name, NAME_LEN, "%s", name);
        snprintf(ports[count].host, NAME_LEN, "%s", host);
        ports[count].number = number;
        ports_save(ports, count + 1);
    }
    free(ports);
    store_unlock();
    return ok ? 1 : fail(ERROR_INVALID_PARAMETER);
}

BOOL AddPortExW(const WCHAR *server, DWORD level, WCHAR **info, const WCHAR *monitor)
{
    if (level != 1 || !info)
        return fail(ERROR_INVALID_LEVEL);
    return add_port(u8(info[0]), "", 0);
}

BOOL DeletePortW(const WCHAR *server, void *hwnd, const WCHAR *name)
{
    store_lock();
    port_t *ports;
    printer_t *printers;
    int count = ports_load(&ports), index = port_find(ports, count, u8(name));
    int printer_count = printers_load(&printers), used = 0;
    for (int i = 0; i < printer_count; i++)
        used |= index >= 0 && strcmp(printers[i].port, ports[index].name) == 0;
    if (index >= 0 && !used) {
        memmove(&ports[index], &ports[index + 1], (count - index - 1) * sizeof(port_t));
        ports_save(ports, count - 1);
    }
    free(ports);
    free(printers);
    store_unlock();
    return index < 0 ? fail(ERROR_UNKNOWN_PORT) : used ? fail(ERROR_ACCESS_DENIED) : 1;
}

typedef struct {
    WCHAR sztPortName[64];
    DWORD dwVersion, dwProtocol, cbSize, dwReserved;
    WCHAR sztHostAddress[49], sztSNMPCommunity[33];
    DWORD dwDoubleSpool;
    WCHAR sztQueue[33], sztIPAddress[16];
    unsigned char Reserved[540];
    DWORD dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex;
} PORT_DATA_1;

BOOL XcvDataW(handle_t *h, const WCHAR *data_name, unsigned char *input, DWORD input_size, unsigned char *output, DWORD output_size,
              DWORD *needed, DWORD *status)
{
    const char *name = u8(data_name);
    *status = 0;
    if (h && h->kind == H_XCV_MONITOR && strcmp(name, "AddPort") == 0 && input && input_size >= sizeof(PORT_DATA_1)) {
        PORT_DATA_1 *data = (PORT_DATA_1 *)input;
        WCHAR port[65] = { 0 }, host[50] = { 0 };
        memcpy(port, data->sztPortName, sizeof data->sztPortName);
        memcpy(host, data->sztHostAddress, sizeof data->sztHostAddress);
        if (!add_port(u8(port), u8(host), data->dwPortNumber))
            *status = ERROR_INVALID_PARAMETER;
        *needed = 0;
        return 1;
    }
    if (h && h->kind == H_XCV_PORT && strcmp(name, "GetConfigInfo") == 0) {
        *needed = sizeof(PORT_DATA_1);
        if (!output || output_size < sizeof(PORT_DATA_1)) {
            *status = ERROR_INSUFFICIENT_BUFFER;
            return 1;
        }
        store_lock();
        port_t *ports;
        int count = ports_load(&ports), index = port_find(ports, count, h->name);
        PORT_DATA_1 data = { 0 };
        if (index >= 0) {
            to_w(ports[index].name, data.sztPortName);
            to_w(ports[index].host, data.sztHostAddress);
            data.dwVersion = 1;
            data.dwProtocol = 1;
            data.cbSize = sizeof data;
            data.dwPortNumber = ports[index].number;
        }
        free(ports);
        store_unlock();
        memcpy(output, &data, sizeof data);
        return 1;
    }
    return fail(ERROR_NOT_SUPPORTED);
}

/* ---- jobs ---- */

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pNotifyName, *pDatatype, *pPrintProcessor, *pParameters, *pDriverName;
    void *pDevMode;
    WCHAR *pStatus;
    void *pSecurityDescriptor;
    DWORD Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
    SYSTEMTIME Submitted;
    DWORD Time, PagesPrinted;
    int32_t SizeHigh;
} JOB_INFO_4;

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    int16_t dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies, dmDefaultSource, dmPrintQuality, dmColor,
        dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency, dmICMMethod, dmICMIntent, dmMediaType,
        dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

typedef struct {
    job_t *jobs;
    int count;
    DWORD level;
} job_list_t;

static SYSTEMTIME system_time(int64_t t)
{
    time_t seconds = t;
    struct tm tm;
    gmtime_r(&seconds, &tm);
    SYSTEMTIME st = { tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0 };
    return st;
}

static size_t job_info_size(DWORD level)
{
    return level == 1 ? sizeof(JOB_INFO_1) : sizeof(JOB_INFO_4);
}

static void fill_jobs(packer_t *p, void *state, DWORD *returned)
{
    job_list_t *list = state;
    unsigned char *array = pack_fixed(p, list->count * job_info_size(list->level));
    for (int i = 0; i < list->count; i++) {
        job_t *job = &list->jobs[i];
        void *at = array ? array + i * job_info_size(list->level) : NULL;
        if (list->level == 1) {
            JOB_INFO_1 info = { job->id, pack_str(p, job->printer), pack_str(p, job->machine), pack_str(p, job->user), pack_str(p, job->document),
                                pack_str(p, job->datatype), NULL, job->status, job->priority, i + 1, job->pages, 0, system_time(job->submitted) };
            if (at)
                memcpy(at, &info, sizeof info);
            continue;
        }
        JOB_INFO_4 info = { 0 };
        info.JobId = job->id;
        info.pPrinterName = pack_str(p, job->printer);
        info.pMachineName = pack_str(p, job->machine);
        info.pUserName = pack_str(p, job->user);
        info.pDocument = pack_str(p, job->document);
        info.pNotifyName = pack_str(p, job->user);
        info.pDatatype = pack_str(p, job->datatype);
        info.pPrintProcessor = pack_str(p, "winprint");
        info.pParameters = pack_str(p, "");
        info.pDriverName = pack_str(p, job->driver);
        DEVMODEW *devmode = pack_fixed(p, sizeof(DEVMODEW));
        info.pDevMode = devmode;
        info.Status = job->status;
        info.Priority = job->priority;
        info.Position = i + 1;
        info.TotalPages = job->pages;
        info.Size = job->size;
        info.Submitted = system_time(job->submitted);
        if (devmode) {
            memset(devmode, 0, sizeof *devmode);
            devmode->dmSize = sizeof *devmode;
            devmode->dmSpecVersion = 0x401;
            devmode->dmFields = 0x1 | 0x2 | 0x100 | 0x200 | 0x800 | 0x1000; /* orientation, paper size, copies, source, color, duplex */
            devmode->dmOrientation = 1;
            devmode->dmPaperSize = 9; /* A4 */
            devmode->dmCopies = job->copies;
            devmode->dmDefaultSource = 7; /* automatic */
            devmode->dmColor = 1;
            devmode->dmDuplex = 1;
        }
        if (at)
            memcpy(at, &info, sizeof info);
    }
    *returned = list->count;
}

BOOL EnumJobsW(handle_t *h, DWORD first, DWORD count, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    if (!h || h->kind != H_PRINTER)
        return fail(ERROR_INVALID_HANDLE);
    if (level != 1 && level != 2 && level != 4)
        return fail(ERROR_INVALID_LEVEL);
    store_lock();
    job_list_t list = { NULL, 0, level };
    int total = jobs_load(h->name, &list.jobs);
    int from = first < (DWORD)total ? first : total;
    list.count = total - from < (int)count ? total - from : (int)count;
    memmove(list.jobs, list.jobs + from, list.count * sizeof(job_t));
    BOOL ok = list.count == 0 ? (*needed = 0, *returned = 0, 1) : pack(fill_jobs, &list, buffer, size, needed, returned);
    free(list.jobs);
    store_unlock();
    return ok;
}

BOOL GetJobW(handle_t *h, DWORD id, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed)
{
    if (!h || h->kind != H_PRINTER)
        return fail(ERROR_INVALID_HANDLE);
    store_lock();
    job_t job;
    BOOL ok;
    if (!job_load(id, &job) || strcmp(job.printer, h->name) != 0) {
        ok = fail(ERROR_INVALID_PARAMETER);
    } else {
        job_list_t list = { &job, 1, level == 1 ? 1 : 4 };
        ok = pack(fill_jobs, &list, buffer, size, needed, NULL);
    }
    store_unlock();
    return ok;
}

BOOL SetJobW(handle_t *h, DWORD id, DWORD level, unsigned char *info, DWORD command)
{
    if (!h || h->kind != H_PRINTER)
        return fail(ERROR_INVALID_HANDLE);
    store_lock();
    job_t job;
    if (!job_load(id, &job) || strcmp(job.printer, h->name) != 0) {
        store_unlock();
        return fail(ERROR_INVALID_PARAMETER);
    }
    if (level == 1 && info) {
        JOB_INFO_1 *update = (JOB_INFO_1 *)info;
        if (update->pUserName)
            snprintf(job.user, NAME_LEN, "%s", u8(update->pUserName));
        if (update->pDocument)
            snprintf(job.document, NAME_LEN, "%s", u8(update->pDocument));
        if (update->Priority)
            job.priority = update->Priority;
    }
    int deliver = 0;
    switch (level == 0 ? command : 0) {
    case 1: job.status |= JOB_STATUS_PAUSED; break;
    case 2: job.status &= ~JOB_STATUS_PAUSED; deliver = 1; break;
    case 4: job.status &= ~(JOB_STATUS_ERROR | JOB_STATUS_PRINTED | JOB_STATUS_RETAINED); deliver = 1; break;
    case 3:
    case 5: job_delete(id); store_unlock(); return 1;
    }
    job_save(&job);
    store_unlock();
    if (deliver)
        deliver_jobs(job.printer);
    return 1;
}

/* ---- printing ---- */

typedef struct {
    WCHAR *pDocName, *pOutputFile, *pDatatype;
} DOC_INFO_1;

DWORD StartDocPrinterW(handle_t *h, DWORD level, DOC_INFO_1 *info)
{
    if (!h || h->kind != H_PRINTER || h->data)
        return fail(ERROR_INVALID_HANDLE);
    h->job = job_create(h->name, u8(info ? info->pDocName : NULL), u8(info ? info->pDatatype : NULL), &h->data);
    errno = 0;
    return h->job;
}

BOOL StartPagePrinter(handle_t *h)
{
    return h && h->data ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL EndPagePrinter(handle_t *h)
{
    if (!h || !h->data)
        return fail(ERROR_INVALID_HANDLE);
    store_lock();
    job_t job;
    if (job_load(h->job, &job)) {
        job.pages++;
        job_save(&job);
    }
    store_unlock();
    return 1;
}

BOOL WritePrinter(handle_t *h, const void *data, DWORD size, DWORD *written)
{
    if (!h || !h->data)
        return fail(ERROR_INVALID_HANDLE);
    *written = fwrite(data, 1, size, h->data);
    return *written == size ? 1 : fail(ERROR_ACCESS_DENIED);
}

BOOL EndDocPrinter(handle_t *h)
{
    if (!h || !h->data)
        return fail(ERROR_INVALID_HANDLE);
    fclose(h->data);
    h->data = NULL;
    job_finish(h->job);
    return 1;
}

/* ---- change notifications: a handle that a wait on times out, for polling callers ---- */

void *FindFirstPrinterChangeNotification(handle_t *h, DWORD filter, DWORD options, void *notify_options)
{
    static int notification;
    errno = 0;
    return &notification;
}

BOOL FindClosePrinterChangeNotification(void *change)
{
    return 1;
}
