/* Stand-in for the other Win32 calls that Print Distributor makes (shell32, kernel32, iphlpapi,
 * shlwapi, advapi32), beside the spooler of winspool.c. */
#define _GNU_SOURCE
#include "store.h"

#include <crypt.h>
#include <errno.h>
#include <pwd.h>
#include <shadow.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

/* from winspool.c */
char *winspool_u8(const WCHAR *w);
size_t winspool_to_w(const char *s, WCHAR *out);

static const char TEST_PAGE[] =
    "%!PS-Adobe-3.0\n%%Title: Test Page\n/Helvetica 24 selectfont\n72 720 moveto (Print Distributor test page) show\nshowpage\n%%EOF\n";

/* PRINTACTION_TESTPAGE prints a test page; the queue, properties and preferences dialogs answer as done. */
BOOL SHInvokePrinterCommandW(void *hwnd, DWORD action, const WCHAR *printer, const WCHAR *param, BOOL modal)
{
    if (action != 4)
        return 1;
    const char *name = winspool_u8(printer);
    printer_t *printers;
    store_lock();
    int count = printers_load(&printers), found = printer_find(printers, count, name);
    free(printers);
    store_unlock();
    if (found < 0) {
        errno = 1801; /* ERROR_INVALID_PRINTER_NAME */
        return 0;
    }
    FILE *data;
    uint32_t id = job_create(name, "Test Page", "RAW", &data);
    fputs(TEST_PAGE, data);
    fclose(data);
    job_t job;
    store_lock();
    if (job_load(id, &job)) {
        job.pages = 1;
        job_save(&job);
    }
    store_unlock();
    job_finish(id);
    return 1;
}

/* The [Devices] and [PrinterPorts] sections of win.ini: the printers' names, each ended by a
 * NUL, the list by another. Returns the characters copied, or size - 2 when they do not fit. */
DWORD GetProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *fallback, WCHAR *buffer, DWORD size)
{
    const char *s = winspool_u8(section);
    DWORD used = 0;
    if (size < 2)
        return 0;
    if (!key && (strcasecmp(s, "Devices") == 0 || strcasecmp(s, "PrinterPorts") == 0)) {
        printer_t *printers;
        store_lock();
        int count = printers_load(&printers);
        store_unlock();
        for (int i = 0; i < count; i++) {
            DWORD n = winspool_to_w(printers[i].name, NULL);
            if (used + n + 1 > size) {
                free(printers);
                buffer[size - 2] = buffer[size - 1] = 0;
                return size - 2;
            }
            winspool_to_w(printers[i].name, buffer + used);
            used += n;
        }
        free(printers);
    }
    buffer[used] = 0;
    return used;
}

typedef struct {
    DWORD dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid, dwOffloadState;
} MIB_TCPROW2;

/* This machine's IPv4 TCP table, read from /proc/net/tcp. */
DWORD GetTcpTable2(unsigned char *table, DWORD *size, BOOL order)
{
    static const DWORD states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    FILE *f = fopen("/proc/net/tcp", "r");
    MIB_TCPROW2 rows[4096];
    DWORD count = 0;
    char line[512];
    if (f && fgets(line, sizeof line, f)) {
        unsigned local, local_port, remote, remote_port, state;
        while (count < 4096 && fgets(line, sizeof line, f))
            if (sscanf(line, " %*d: %x:%x %x:%x %x", &local, &local_port, &remote, &remote_port, &state) == 5) {
                MIB_TCPROW2 row = { state < 12 ? states[state] : 0, local, (DWORD)htons(local_port), remote, (DWORD)htons(remote_port), 0, 0 };
                rows[count++] = row;
            }
    }
    if (f)
        fclose(f);
    DWORD needed = sizeof(DWORD) + count * sizeof(MIB_TCPROW2);
    if (!table || *size < needed) {
        *size = needed;
        return 122; /* ERROR_INSUFFICIENT_BUFFER */
    }
    memcpy(table, &count, sizeof count);
    memcpy(table + sizeof(DWORD), rows, count * sizeof(MIB_TCPROW2));
    return 0;
}

/* shlwapi's IsOS (ordinal 437): this is no Windows Server. */
BOOL IsOS(DWORD os)
{
    return 0;
}

typedef struct {
    void *hProcess, *hThread;
    DWORD dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

/* Starts a .exe (the command line's first word) with mono. */
BOOL CreateProcessW(const WCHAR *application, const WCHAR *command_line, void *process_attributes, void *thread_attributes,
                    BOOL inherit, DWORD flags, void *environment, const WCHAR *directory, void *startup, PROCESS_INFORMATION *info)
{
    char program[1024];
    snprintf(program, sizeof program, "%s", winspool_u8(application ? application : command_line));
    if (access(program, R_OK) != 0) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return 0;
    }
    pid_t pid = fork();
    if (pid == 0) {
        setsid();
        execlp("mono", "mono", program, (char *)NULL);
        _exit(127);
    }
    if (pid < 0) {
        errno = 8; /* ERROR_NOT_ENOUGH_MEMORY */
        return 0;
    }
    info->hProcess = info->hThread = (void *)(intptr_t)pid;
    info->dwProcessId = info->dwThreadId = pid;
    return 1;
}

BOOL CloseHandle(void *handle)
{
    return 1;
}

/* Checks a local account's password against /etc/shadow; the token is the account's uid, as
 * Mono's WindowsIdentity takes it. */
BOOL LogonUserW(const WCHAR *user, const WCHAR *domain, const WCHAR *password, DWORD type, DWORD provider, void **token)
{
    const char *name = winspool_u8(user), *secret = winspool_u8(password);
    struct passwd *pw = getpwnam(name);
    struct spwd *sp = getspnam(name);
    const char *hash = sp ? sp->sp_pwdp : pw ? pw->pw_passwd : NULL;
    char *computed = hash && *hash && *hash != '!' && *hash != '*' ? crypt(secret, hash) : NULL;
    if (!pw || !computed || strcmp(computed, hash) != 0) {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        return 0;
    }
    *token = (void *)(intptr_t)pw->pw_uid;
    return 1;
}
