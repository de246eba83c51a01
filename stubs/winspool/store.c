/* Stand-in for the Windows print spooler: the file-backed store and job delivery (see store.h). */
#define _GNU_SOURCE
#include "store.h"

#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

static int lock_fd = -1, lock_depth = 0;

const char *store_dir(void)
{
    static char dir[512];
    const char *env = getenv("WINSPOOL_DIR");
    snprintf(dir, sizeof dir, "%s", env ? env : "/tmp/winspool");
    mkdir(dir, 0777);
    char jobs[600];
    snprintf(jobs, sizeof jobs, "%s/jobs", dir);
    mkdir(jobs, 0777);
    return dir;
}

static FILE *store_open(const char *name, const char *mode)
{
    char path[600];
    snprintf(path, sizeof path, "%s/%s", store_dir(), name);
    return fopen(path, mode);
}

void store_lock(void)
{
    if (lock_depth++ > 0)
        return;
    char path[600];
    snprintf(path, sizeof path, "%s/lock", store_dir());
    lock_fd = open(path, O_CREAT | O_RDWR, 0666);
    flock(lock_fd, LOCK_EX);
}

void store_unlock(void)
{
    if (--lock_depth > 0)
        return;
    flock(lock_fd, LOCK_UN);
    close(lock_fd);
}

/* Reads a tab separated file into fields, a line a record. */
static int read_lines(const char *name, char fields[][8][NAME_LEN], int max)
{
    FILE *f = store_open(name, "r");
    if (!f)
        return -1;
    char line[8 * NAME_LEN];
    int count = 0;
    while (count < max && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line)
            continue;
        char *rest = line;
        for (int i = 0; i < 8; i++) {
            char *tab = rest ? strchr(rest, '\t') : NULL;
            if (tab)
                *tab = 0;
            snprintf(fields[count][i], NAME_LEN, "%s", rest ? rest : "");
            rest = tab ? tab + 1 : NULL;
        }
        count++;
    }
    fclose(f);
    return count;
}

#define MAX_RECORDS 512
static char (*scratch)[8][NAME_LEN];

static char (*records(void))[8][NAME_LEN]
{
    if (!scratch)
        scratch = malloc(sizeof(char[MAX_RECORDS][8][NAME_LEN]));
    return scratch;
}

int printers_load(printer_t **printers)
{
    int count = read_lines("printers", records(), MAX_RECORDS);
    *printers = calloc(count > 0 ? count + 1 : 1, sizeof(printer_t));
    for (int i = 0; i < count; i++) {
        printer_t *p = &(*printers)[i];
        snprintf(p->name, NAME_LEN, "%s", scratch[i][0]);
        snprintf(p->port, NAME_LEN, "%s", scratch[i][1]);
        snprintf(p->driver, NAME_LEN, "%s", scratch[i][2]);
        p->attributes = strtoul(scratch[i][3], NULL, 10);
        p->status = strtoul(scratch[i][4], NULL, 10);
    }
    return count < 0 ? 0 : count;
}

void printers_save(const printer_t *printers, int count)
{
    FILE *f = store_open("printers", "w");
    for (int i = 0; i < count; i++)
        fprintf(f, "%s\t%s\t%s\t%u\t%u\n", printers[i].name, printers[i].port, printers[i].driver, printers[i].attributes, printers[i].status);
    fclose(f);
}

int printer_find(const printer_t *printers, int count, const char *name)
{
    for (int i = 0; i < count; i++)
        if (strcmp(printers[i].name, name) == 0)
            return i;
    return -1;
}

int ports_load(port_t **ports)
{
    int count = read_lines("ports", records(), MAX_RECORDS);
    if (count < 0) { /* first use: the ports that Windows has */
        static const char *local[] = { "FILE:", "LPT1:", "PORTPROMPT:", "nul:" };
        port_t seed[4] = { 0 };
        for (int i = 0; i < 4; i++)
            snprintf(seed[i].name, NAME_LEN, "%s", local[i]);
        ports_save(seed, 4);
        count = read_lines("ports", records(), MAX_RECORDS);
    }
    *ports = calloc(count + 1, sizeof(port_t));
    for (int i = 0; i < count; i++) {
        port_t *p = &(*ports)[i];
        snprintf(p->name, NAME_LEN, "%s", scratch[i][0]);
        snprintf(p->host, NAME_LEN, "%s", scratch[i][1]);
        p->number = strtoul(scratch[i][2], NULL, 10);
    }
    return count;
}

void ports_save(const port_t *ports, int count)
{
    FILE *f = store_open("ports", "w");
    for (int i = 0; i < count; i++)
        fprintf(f, "%s\t%s\t%u\n", ports[i].name, ports[i].host, ports[i].number);
    fclose(f);
}

int port_find(const port_t *ports, int count, const char *name)
{
    for (int i = 0; i < count; i++)
        if (strcmp(ports[i].name, name) == 0)
            return i;
    return -1;
}

int drivers_load(char (**drivers)[NAME_LEN])
{
    int count = read_lines("drivers", records(), MAX_RECORDS);
    if (count < 0) { /* first use: a few installed drivers, one a line; the file can be edited */
        FILE *f = store_open("drivers", "w");
        fputs("Microsoft PS Class Driver\nGeneric / Text Only\nHP Universal Printing PS\nMicrosoft Print To PDF\n", f);
        fclose(f);
        count = read_lines("drivers", records(), MAX_RECORDS);
    }
    *drivers = calloc(count + 1, NAME_LEN);
    for (int i = 0; i < count; i++)
        snprintf((*drivers)[i], NAME_LEN, "%s", scratch[i][0]);
    return count;
}

static int job_read(const char *path, job_t *job)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    memset(job, 0, sizeof *job);
    char line[2 * NAME_LEN];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
#define STR(field) if (strcmp(line, #field) == 0) snprintf(job->field, sizeof job->field, "%s", value);
#define NUM(field) if (strcmp(line, #field) == 0) job->field = strtoll(value, NULL, 10);
        NUM(id) NUM(status) NUM(pages) NUM(copies) NUM(priority) NUM(size) NUM(submitted)
        STR(printer) STR(document) STR(user) STR(machine) STR(datatype) STR(driver)
    }
    fclose(f);
    return 1;
}

int job_load(uint32_t id, job_t *job)
{
    char path[600];
    snprintf(path, sizeof path, "%s/jobs/%u.job", store_dir(), id);
    return job_read(path, job);
}

void job_save(const job_t *job)
{
    char path[600];
    snprintf(path, sizeof path, "%s/jobs/%u.job", store_dir(), job->id);
    FILE *f = fopen(path, "w");
    fprintf(f, "id=%u\nstatus=%u\npages=%u\ncopies=%u\npriority=%u\nsize=%u\nsubmitted=%lld\n", job->id, job->status, job->pages,
            job->copies, job->priority, job->size, (long long)job->submitted);
    fprintf(f, "printer=%s\ndocument=%s\nuser=%s\nmachine=%s\ndatatype=%s\ndriver=%s\n", job->printer, job->document, job->user,
            job->machine, job->datatype, job->driver);
    fclose(f);
}

void job_data_path(uint32_t id, char *path, int size)
{
    snprintf(path, size, "%s/jobs/%u.prn", store_dir(), id);
}

void job_delete(uint32_t id)
{
    char path[600];
    snprintf(path, sizeof path, "%s/jobs/%u.job", store_dir(), id);
    unlink(path);
    job_data_path(id, path, sizeof path);
    unlink(path);
}

static int by_id(const void *a, const void *b)
{
    return (int)((const job_t *)a)->id - (int)((const job_t *)b)->id;
}

int jobs_load(const char *printer, job_t **jobs)
{
    char dir[600], path[900];
    snprintf(dir, sizeof dir, "%s/jobs", store_dir());
    DIR *d = opendir(dir);
    int count = 0, capacity = 16;
    *jobs = calloc(capacity, sizeof(job_t));
    struct dirent *entry;
    while (d && (entry = readdir(d))) {
        if (!strstr(entry->d_name, ".job"))
            continue;
        snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
        if (count == capacity)
            *jobs = realloc(*jobs, (capacity *= 2) * sizeof(job_t));
        if (job_read(path, &(*jobs)[count]) && (!printer || strcmp((*jobs)[count].printer, printer) == 0))
            count++;
    }
    if (d)
        closedir(d);
    qsort(*jobs, count, sizeof(job_t), by_id);
    return count;
}

uint32_t job_next_id(void)
{
    uint32_t id = 0;
    FILE *f = store_open("nextjob", "r");
    if (f) {
        if (fscanf(f, "%u", &id) != 1)
            id = 0;
        fclose(f);
    }
    f = store_open("nextjob", "w");
    fprintf(f, "%u\n", id + 1);
    fclose(f);
    return id + 1;
}

void default_printer(char *name, int size)
{
    *name = 0;
    FILE *f = store_open("default", "r");
    if (f) {
        if (fgets(name, size, f))
            name[strcspn(name, "\r\n")] = 0;
        fclose(f);
    }
    printer_t *printers;
    int count = printers_load(&printers);
    if (printer_find(printers, count, name) < 0)
        snprintf(name, size, "%s", count > 0 ? printers[0].name : "");
    free(printers);
}

void set_default_printer(const char *name)
{
    FILE *f = store_open("default", "w");
    fprintf(f, "%s\n", name);
    fclose(f);
}

uint32_t job_create(const char *printer, const char *document, const char *datatype, FILE **data)
{
    store_lock();
    printer_t *printers;
    int count = printers_load(&printers), index = printer_find(printers, count, printer);
    job_t job = { 0 };
    job.id = job_next_id();
    job.status = JOB_STATUS_SPOOLING;
    job.copies = 1;
    job.priority = 1;
    job.submitted = time(NULL);
    snprintf(job.printer, NAME_LEN, "%s", printer);
    snprintf(job.document, NAME_LEN, "%s", document ? document : "");
    snprintf(job.datatype, sizeof job.datatype, "%s", datatype ? datatype : "RAW");
    snprintf(job.driver, NAME_LEN, "%s", index >= 0 ? printers[index].driver : "");
    struct passwd *pw = getpwuid(getuid());
    snprintf(job.user, NAME_LEN, "%s", pw ? pw->pw_name : "SYSTEM");
    char host[200] = "";
    gethostname(host, sizeof host);
    snprintf(job.machine, NAME_LEN, "\\\\%s", host);
    job_save(&job);
    free(printers);
    char path[600];
    job_data_path(job.id, path, sizeof path);
    *data = fopen(path, "wb");
    store_unlock();
    return job.id;
}

void job_finish(uint32_t id)
{
    store_lock();
    job_t job;
    if (job_load(id, &job)) {
        char path[600];
        struct stat st;
        job_data_path(id, path, sizeof path);
        job.size = stat(path, &st) == 0 ? (uint32_t)st.st_size : 0;
        job.status &= ~JOB_STATUS_SPOOLING;
        job_save(&job);
    }
    store_unlock();
    deliver_jobs(job.printer);
}

/* Sends a file to a TCP port, trying for up to 30 seconds while nothing listens. */
static int send_file(const char *host, uint32_t number, const char *path)
{
    char service[16];
    snprintf(service, sizeof service, "%u", number);
    for (int attempt = 0; attempt < 60; attempt++, usleep(500000)) {
        struct addrinfo hints = { 0 }, *address;
        hints.ai_socktype = SOCK_STREAM;
        if (getaddrinfo(host, service, &hints, &address) != 0)
            return 0;
        int fd = socket(address->ai_family, SOCK_STREAM, 0);
        int connected = connect(fd, address->ai_addr, address->ai_addrlen) == 0;
        freeaddrinfo(address);
        if (!connected) {
            close(fd);
            continue;
        }
        FILE *f = fopen(path, "rb");
        char buffer[65536];
        size_t n;
        int ok = f != NULL;
        while (ok && (n = fread(buffer, 1, sizeof buffer, f)) > 0)
            ok = send(fd, buffer, n, MSG_NOSIGNAL) == (ssize_t)n;
        if (f)
            fclose(f);
        shutdown(fd, SHUT_WR);
        while (recv(fd, buffer, sizeof buffer, 0) > 0)
            ;
        close(fd);
        return ok;
    }
    return 0;
}

void deliver_jobs(const char *printer)
{
    for (;;) {
        store_lock();
        printer_t *printers;
        port_t *ports;
        job_t *jobs, job = { 0 };
        int printer_count = printers_load(&printers), index = printer_find(printers, printer_count, printer);
        int port_count = ports_load(&ports);
        int job_count = jobs_load(printer, &jobs), found = 0;
        port_t port = { 0 };
        if (index >= 0 && !(printers[index].status & PRINTER_STATUS_PAUSED)) {
            int p = port_find(ports, port_count, printers[index].port);
            if (p >= 0)
                port = ports[p];
            for (int i = 0; i < job_count && !found; i++) {
                if (jobs[i].status & (JOB_STATUS_PAUSED | JOB_STATUS_SPOOLING | JOB_STATUS_PRINTING | JOB_STATUS_PRINTED | JOB_STATUS_ERROR))
                    continue;
                job = jobs[i];
                found = 1;
            }
        }
        if (found) {
            /* a TCP/IP port sends the job on while it is listed as printing; any other port keeps it, printed */
            job.status |= port.number ? JOB_STATUS_PRINTING : JOB_STATUS_PRINTED | JOB_STATUS_RETAINED;
            job_save(&job);
        }
        free(printers);
        free(ports);
        free(jobs);
        store_unlock();
        if (!found || !port.number)
            return;

        char path[600];
        job_data_path(job.id, path, sizeof path);
        if (send_file(port.host, port.number, path)) {
            store_lock();
            job_delete(job.id);
            store_unlock();
        } else {
            store_lock();
            job.status = (job.status & ~JOB_STATUS_PRINTING) | JOB_STATUS_ERROR;
            job_save(&job);
            store_unlock();
        }
    }
}
