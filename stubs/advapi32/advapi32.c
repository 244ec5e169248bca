/*
 * Stand-in of advapi32.dll, the Windows service control manager, for running ServiceInstaller
 * under Mono. Built with gcc into libadvapi32.so, which Mono loads for DllImport("advapi32.dll").
 * Each service is one text file in the folder named by SCM_STUB_DIR (default /tmp/scm-stub):
 * its state (RUNNING or STOPPED), binary path, display name and description, one per line.
 * Starting only marks the service running; no process is launched.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FIELDS 4
#define STATE 0
#define PATH 1
#define DISPLAY 2
#define DESCRIPTION 3
#define SERVICE_STOPPED 1

typedef struct { char name[256]; } handle_t;

static void service_file(const handle_t *h, char *out, size_t size)
{
    const char *dir = getenv("SCM_STUB_DIR");
    if (!dir || !*dir)
        dir = "/tmp/scm-stub";
    mkdir(dir, 0755);
    snprintf(out, size, "%s/%s", dir, h->name);
}

static FILE *open_record(const handle_t *h, const char *mode)
{
    char file[512];
    service_file(h, file, sizeof file);
    return fopen(file, mode);
}

static int load(const handle_t *h, char fields[FIELDS][1024])
{
    FILE *f = open_record(h, "r");
    if (!f)
        return 0;
    for (int i = 0; i < FIELDS; i++) {
        fields[i][0] = 0;
        if (fgets(fields[i], 1024, f))
            fields[i][strcspn(fields[i], "\n")] = 0;
    }
    fclose(f);
    return 1;
}

static int save(const handle_t *h, char fields[FIELDS][1024])
{
    FILE *f = open_record(h, "w");
    if (!f)
        return 0;
    for (int i = 0; i < FIELDS; i++)
        fprintf(f, "%s\n", fields[i]);
    return fclose(f) == 0;
}

static handle_t *new_handle(const char *name)
{
    handle_t *h = calloc(1, sizeof *h);
    if (name)
        snprintf(h->name, sizeof h->name, "%s", name);
    return h;
}

static void copy(char *to, const char *from)
{
    snprintf(to, 1024, "%s", from ? from : "");
}

void *OpenSCManager(const char *machine, const char *database, uint32_t access)
{
    return new_handle(NULL);
}

void *OpenService(void *manager, const char *name, uint32_t access)
{
    char fields[FIELDS][1024];
    handle_t *h = new_handle(name);
    if (manager && name && load(h, fields))
        return h;
    free(h);
    return NULL;
}

void *CreateService(void *manager, const char *name, const char *display, uint32_t access,
                    int type, int start, int error, const char *path, const char *group,
                    void *tag, const char *dependencies, const char *account, const char *password)
{
    char fields[FIELDS][1024];
    handle_t *h = new_handle(name);
    if (!manager || !name || load(h, fields)) {
        free(h);
        return NULL;
    }
    copy(fields[STATE], "STOPPED");
    copy(fields[PATH], path);
    copy(fields[DISPLAY], display);
    copy(fields[DESCRIPTION], "");
    if (!save(h, fields)) {
        free(h);
        return NULL;
    }
    return h;
}

int ChangeServiceConfig(void *service, uint32_t type, uint32_t start, uint32_t error, const char *path,
                        const char *group, void *tag, const char *dependencies, const char *account,
                        const char *password, const char *display)
{
    char fields[FIELDS][1024];
    if (!service || !load(service, fields))
        return 0;
    if (path)
        copy(fields[PATH], path);
    if (display)
        copy(fields[DISPLAY], display);
    return save(service, fields);
}

/* Only the UTF-16 form, as advapi32 has no unadorned name. Level 1 is SERVICE_CONFIG_DESCRIPTION:
 * a record holding one UTF-16 string, kept as UTF-8. */
int ChangeServiceConfig2W(void *service, int level, uint16_t **description)
{
    char fields[FIELDS][1024];
    if (level != 1 || !service || !load(service, fields))
        return 0;
    char *out = fields[DESCRIPTION];
    size_t n = 0;
    for (const uint16_t *c = *description; c && *c && n < 1020; c++) {
        if (*c < 0x80) {
            out[n++] = (char)*c;
        } else if (*c < 0x800) {
            out[n++] = (char)(0xC0 | (*c >> 6));
            out[n++] = (char)(0x80 | (*c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (*c >> 12));
            out[n++] = (char)(0x80 | ((*c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (*c & 0x3F));
        }
    }
    out[n] = 0;
    return save(service, fields);
}

int StartService(void *service, uint32_t argc, void *argv)
{
    char fields[FIELDS][1024];
    if (!service || !load(service, fields) || strcmp(fields[STATE], "RUNNING") == 0)
        return 0;
    copy(fields[STATE], "RUNNING");
    return save(service, fields);
}

/* The status record is SERVICE_STATUS: seven ints, the second being the current state. */
int ControlService(void *service, uint32_t control, int32_t *status)
{
    char fields[FIELDS][1024];
    if (control != 1 || !service || !load(service, fields) || strcmp(fields[STATE], "RUNNING") != 0)
        return 0;
    copy(fields[STATE], "STOPPED");
    memset(status, 0, 7 * sizeof *status);
    status[0] = 0x10;
    status[1] = SERVICE_STOPPED;
    return save(service, fields);
}

int DeleteService(void *service)
{
    char file[512];
    if (!service)
        return 0;
    service_file(service, file, sizeof file);
    return remove(file) == 0;
}

int CloseServiceHandle(void *handle)
{
    free(handle);
    return handle != NULL;
}
