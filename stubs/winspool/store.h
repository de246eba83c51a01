/* Stand-in for the Windows print spooler: the store of printers, ports, drivers and jobs that
 * libwinspool.so and the spooltool command share, kept in files under $WINSPOOL_DIR (by default
 * winspool in the temp folder). Strings are UTF-8 here; the Win32 calls convert. */
#ifndef STORE_H
#define STORE_H

#include <stdint.h>
#include <stdio.h>
#include <time.h>

#define NAME_LEN 256

#define PRINTER_STATUS_PAUSED 0x1
#define PRINTER_STATUS_ERROR 0x2

#define JOB_STATUS_PAUSED 0x1
#define JOB_STATUS_ERROR 0x2
#define JOB_STATUS_SPOOLING 0x8
#define JOB_STATUS_PRINTING 0x10
#define JOB_STATUS_PRINTED 0x80
#define JOB_STATUS_RETAINED 0x2000

typedef struct {
    char name[NAME_LEN], port[NAME_LEN], driver[NAME_LEN];
    uint32_t attributes, status;
} printer_t;

typedef struct {
    char name[NAME_LEN], host[NAME_LEN];
    uint32_t number; /* 0 for a local port, else the TCP port of a Standard TCP/IP port */
} port_t;

typedef struct {
    uint32_t id, status, pages, copies, priority, size;
    int64_t submitted;
    char printer[NAME_LEN], document[NAME_LEN], user[NAME_LEN], machine[NAME_LEN], datatype[64], driver[NAME_LEN];
} job_t;

const char *store_dir(void);
void store_lock(void);
void store_unlock(void);

int printers_load(printer_t **printers);
void printers_save(const printer_t *printers, int count);
int printer_find(const printer_t *printers, int count, const char *name);

int ports_load(port_t **ports);
void ports_save(const port_t *ports, int count);
int port_find(const port_t *ports, int count, const char *name);

int drivers_load(char (**drivers)[NAME_LEN]);

int jobs_load(const char *printer, job_t **jobs);
int job_load(uint32_t id, job_t *job);
void job_save(const job_t *job);
void job_delete(uint32_t id);
uint32_t job_next_id(void);
void job_data_path(uint32_t id, char *path, int size);

void default_printer(char *name, int size);
void set_default_printer(const char *name);

/* Sends the printer's waiting jobs through its port, unless the printer or the job is paused. */
void deliver_jobs(const char *printer);

/* Creates a job on the printer; returns its id and opens its data file for writing. */
uint32_t job_create(const char *printer, const char *document, const char *datatype, FILE **data);
void job_finish(uint32_t id);

#endif
