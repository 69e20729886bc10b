/*
 * Stands in for kernel32.dll's toolhelp process snapshot on Linux, for the host's own P/Invokes
 * (003_CalneToHost/src/Parents.cs). Built by the host's project into kernel32.dll.so beside the
 * host, where the .NET loader finds it for "kernel32.dll". CreateToolhelp32Snapshot copies every
 * process in /proc (pid, parent pid, threads, program file name); Process32FirstW/NextW hand them
 * out in PROCESSENTRY32W's layout; CloseHandle frees the snapshot.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define TH32CS_SNAPPROCESS 2u
#define MAX_PATH 260
#define SNAP_MAGIC 0x50414e53u

/* Win32 PROCESSENTRY32W, field for field, as Parents.ProcessEntry declares it. */
typedef struct {
    uint32_t dwSize;
    uint32_t cntUsage;
    uint32_t th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID;
    uint32_t cntThreads;
    uint32_t th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[MAX_PATH];
} PROCESSENTRY32W;

/* One process as the snapshot copied it. */
typedef struct {
    uint32_t pid, ppid, threads;
    char name[MAX_PATH];
} proc_t;

/* The snapshot a handle points at: its processes and the next one to hand out. */
typedef struct {
    uint32_t magic;
    size_t count, next;
    proc_t procs[];
} snap_t;

/* Reads pid's parent, thread count and program file name; 0 when the process is gone. */
static int read_proc(uint32_t pid, proc_t *p)
{
    char path[64], line[1024], exe[4096];
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(line, 1, sizeof line - 1, f);
    fclose(f);
    line[n] = 0;
    /* "pid (comm) state ppid ... num_threads": comm may hold spaces and parentheses, so read from the last ')'. */
    char *open = strchr(line, '('), *close = strrchr(line, ')');
    if (!open || !close || close < open) return 0;
    unsigned ppid = 0;
    long threads = 0;
    if (sscanf(close + 2, "%*c %u %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %ld",
               &ppid, &threads) != 2) return 0;
    p->pid = pid;
    p->ppid = ppid;
    p->threads = (uint32_t) threads;
    /* The program file's name, as Windows gives it; comm (cut to 15 bytes) when the link can't be read. */
    snprintf(path, sizeof path, "/proc/%u/exe", pid);
    ssize_t len = readlink(path, exe, sizeof exe - 1);
    const char *name;
    if (len > 0) {
        exe[len] = 0;
        name = strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe;
    } else {
        *close = 0;
        name = open + 1;
    }
    snprintf(p->name, sizeof p->name, "%.259s", name);
    return 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void) pid;
    if (!(flags & TH32CS_SNAPPROCESS)) { errno = EINVAL; return (void *) -1; }
    DIR *dir = opendir("/proc");
    if (!dir) return (void *) -1;
    size_t cap = 256;
    snap_t *snap = malloc(sizeof *snap + cap * sizeof(proc_t));
    if (!snap) { closedir(dir); return (void *) -1; }
    snap->magic = SNAP_MAGIC;
    snap->count = snap->next = 0;
    struct dirent *e;
    while ((e = readdir(dir))) {
        if (!isdigit((unsigned char) e->d_name[0])) continue;
        if (snap->count == cap) {
            snap_t *more = realloc(snap, sizeof *snap + (cap *= 2) * sizeof(proc_t));
            if (!more) { free(snap); closedir(dir); return (void *) -1; }
            snap = more;
        }
        if (read_proc((uint32_t) strtoul(e->d_name, NULL, 10), &snap->procs[snap->count])) snap->count++;
    }
    closedir(dir);
    return snap;
}

/* UTF-8 to UTF-16, cut to fit with its terminating null. */
static void widen(const char *s, uint16_t *out, size_t room)
{
    const unsigned char *u = (const unsigned char *) s;
    size_t at = 0;
    while (*u && at + 1 < room) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*u & 0xC0) == 0x80) c = (c << 6) | (*u++ & 0x3F);
        if (c >= 0x10000) {
            if (at + 2 >= room) break;
            c -= 0x10000;
            out[at++] = (uint16_t) (0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out[at++] = (uint16_t) c;
    }
    out[at] = 0;
}

/* Hands out the snapshot's next process; 0 at the end or for a handle or record size it doesn't know. */
static int next(void *handle, PROCESSENTRY32W *entry)
{
    snap_t *snap = handle;
    if (!snap || handle == (void *) -1 || snap->magic != SNAP_MAGIC || !entry || entry->dwSize < sizeof *entry) {
        errno = EINVAL;
        return 0;
    }
    if (snap->next >= snap->count) { errno = ENOENT; return 0; }
    const proc_t *p = &snap->procs[snap->next++];
    uint32_t size = entry->dwSize;
    memset(entry, 0, sizeof *entry);
    entry->dwSize = size;
    entry->th32ProcessID = p->pid;
    entry->th32ParentProcessID = p->ppid;
    entry->cntThreads = p->threads;
    widen(p->name, entry->szExeFile, MAX_PATH);
    return 1;
}

int Process32FirstW(void *handle, PROCESSENTRY32W *entry)
{
    if (handle && handle != (void *) -1 && ((snap_t *) handle)->magic == SNAP_MAGIC) ((snap_t *) handle)->next = 0;
    return next(handle, entry);
}

int Process32NextW(void *handle, PROCESSENTRY32W *entry)
{
    return next(handle, entry);
}

int CloseHandle(void *handle)
{
    snap_t *snap = handle;
    if (!snap || handle == (void *) -1 || snap->magic != SNAP_MAGIC) { errno = EBADF; return 0; }
    snap->magic = 0;
    free(snap);
    return 1;
}
