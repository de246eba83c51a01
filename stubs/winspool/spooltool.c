/* Part of the stand-in for the Windows print spooler: what a Windows user does with printers,
 * on the command line, over the same store as libwinspool.so. Run it without arguments for help. */
#include "store.h"

#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int usage(void)
{
    fputs("usage: spooltool print PRINTER FILE [-d DOCUMENT] [-u USER] [-p PAGES] [-c COPIES]\n"
          "       spooltool printers | ports | drivers | jobs [PRINTER]\n"
          "       spooltool pause | resume | error PRINTER\n"
          "       spooltool add-printer NAME [DRIVER]   (on port LPT1:, which keeps the jobs it prints)\n"
          "       spooltool default PRINTER\n"
          "The store is in $WINSPOOL_DIR (default /tmp/winspool).\n", stderr);
    return 2;
}

static int print(int argc, char **argv)
{
    const char *document = NULL, *user = NULL;
    int pages = 0, copies = 1, opt;
    optind = 4;
    while ((opt = getopt(argc, argv, "d:u:p:c:")) != -1) {
        switch (opt) {
        case 'd': document = optarg; break;
        case 'u': user = optarg; break;
        case 'p': pages = atoi(optarg); break;
        case 'c': copies = atoi(optarg); break;
        default: return usage();
        }
    }
    FILE *in = fopen(argv[3], "rb");
    if (!in) {
        perror(argv[3]);
        return 1;
    }
    printer_t *printers;
    store_lock();
    int count = printers_load(&printers), found = printer_find(printers, count, argv[2]);
    free(printers);
    store_unlock();
    if (found < 0) {
        fprintf(stderr, "no printer %s\n", argv[2]);
        return 1;
    }
    FILE *data;
    uint32_t id = job_create(argv[2], document ? document : argv[3], "RAW", &data);
    char buffer[65536];
    size_t n;
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, data);
    fclose(in);
    fclose(data);
    job_t job;
    store_lock();
    job_load(id, &job);
    job.pages = pages > 0 ? pages : 1;
    job.copies = copies;
    if (user)
        snprintf(job.user, NAME_LEN, "%s", user);
    job_save(&job);
    store_unlock();
    printf("job %u\n", id);
    job_finish(id);
    return 0;
}

static int list(const char *what, const char *printer)
{
    store_lock();
    if (strcmp(what, "printers") == 0) {
        printer_t *printers;
        int count = printers_load(&printers);
        for (int i = 0; i < count; i++)
            printf("%s\tport=%s\tdriver=%s\tstatus=%s%s\n", printers[i].name, printers[i].port, printers[i].driver,
                   printers[i].status & PRINTER_STATUS_PAUSED ? "paused " : "", printers[i].status & PRINTER_STATUS_ERROR ? "error" : "ready");
        free(printers);
    } else if (strcmp(what, "ports") == 0) {
        port_t *ports;
        int count = ports_load(&ports);
        for (int i = 0; i < count; i++)
            if (ports[i].number)
                printf("%s\tStandard TCP/IP %s:%u\n", ports[i].name, ports[i].host, ports[i].number);
            else
                printf("%s\tLocal Port\n", ports[i].name);
        free(ports);
    } else if (strcmp(what, "drivers") == 0) {
        char (*drivers)[NAME_LEN];
        int count = drivers_load(&drivers);
        for (int i = 0; i < count; i++)
            printf("%s\n", drivers[i]);
        free(drivers);
    } else {
        job_t *jobs;
        int count = jobs_load(printer, &jobs);
        for (int i = 0; i < count; i++) {
            char path[600];
            job_data_path(jobs[i].id, path, sizeof path);
            printf("%u\t%s\tstatus=0x%x\tuser=%s\tdocument=%s\tpages=%u\tsize=%u\tdata=%s\n", jobs[i].id, jobs[i].printer, jobs[i].status,
                   jobs[i].user, jobs[i].document, jobs[i].pages, jobs[i].size, path);
        }
        free(jobs);
    }
    store_unlock();
    return 0;
}

static int set_status(const char *printer, const char *command)
{
    store_lock();
    printer_t *printers;
    int count = printers_load(&printers), index = printer_find(printers, count, printer);
    if (index >= 0) {
        if (strcmp(command, "pause") == 0)
            printers[index].status |= PRINTER_STATUS_PAUSED;
        else if (strcmp(command, "error") == 0)
            printers[index].status |= PRINTER_STATUS_ERROR;
        else
            printers[index].status = 0;
        printers_save(printers, count);
    }
    free(printers);
    store_unlock();
    if (index < 0) {
        fprintf(stderr, "no printer %s\n", printer);
        return 1;
    }
    if (strcmp(command, "resume") == 0)
        deliver_jobs(printer);
    return 0;
}

static int add_printer(const char *name, const char *driver)
{
    store_lock();
    printer_t *printers;
    port_t *ports;
    int count = printers_load(&printers), exists = printer_find(printers, count, name) >= 0;
    ports_load(&ports); /* on first use this seeds the local ports, LPT1: among them */
    free(ports);
    if (!exists) {
        printers = realloc(printers, (count + 1) * sizeof(printer_t));
        memset(&printers[count], 0, sizeof(printer_t));
        snprintf(printers[count].name, NAME_LEN, "%s", name);
        snprintf(printers[count].port, NAME_LEN, "LPT1:");
        snprintf(printers[count].driver, NAME_LEN, "%s", driver);
        printers_save(printers, count + 1);
    }
    free(printers);
    store_unlock();
    if (exists)
        fprintf(stderr, "printer %s exists\n", name);
    return exists;
}

int main(int argc, char **argv)
{
    if (argc >= 4 && strcmp(argv[1], "print") == 0)
        return print(argc, argv);
    if (argc >= 2 && (strcmp(argv[1], "printers") == 0 || strcmp(argv[1], "ports") == 0 || strcmp(argv[1], "drivers") == 0 || strcmp(argv[1], "jobs") == 0))
        return list(argv[1], argc >= 3 ? argv[2] : NULL);
    if (argc == 3 && (strcmp(argv[1], "pause") == 0 || strcmp(argv[1], "resume") == 0 || strcmp(argv[1], "error") == 0))
        return set_status(argv[2], argv[1]);
    if (argc >= 3 && strcmp(argv[1], "add-printer") == 0)
        return add_printer(argv[2], argc >= 4 ? argv[3] : "Microsoft PS Class Driver");
    if (argc == 3 && strcmp(argv[1], "default") == 0) {
        store_lock();
        set_default_printer(argv[2]);
        store_unlock();
        return 0;
    }
    return usage();
}
