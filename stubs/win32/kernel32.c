/* Stand-in for kernel32.dll (Windows itself, the host) on Linux: the entry points that
 * DormeRo.Shared imports, answered from what Linux has (/proc, sysinfo, statvfs). Windows
 * sessions and the registry do not exist here: every process is in session 0, which is the
 * console session, and the registry quota is empty. Processes are started and ended for real.
 * Built with gcc into libkernel32.so. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <sys/wait.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/statvfs.h>
#include <sys/sysinfo.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

/* FILETIME-like counts are 100-ns ticks. */
static int64_t ticks_from_jiffies(unsigned long long j)
{
    return (int64_t)(j * (10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK)));
}

BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq);
    fclose(f);
    if (got < 4) return 0;
    /* As on Windows, kernel time includes idle time. */
    *idle = ticks_from_jiffies(i + w);
    *kernel = ticks_from_jiffies(s + irq + sirq + i + w);
    *user = ticks_from_jiffies(u + n);
    return 1;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* This process's virtual size (VmSize of /proc/self/status), in bytes. */
static uint64_t own_virtual_size(void)
{
    char line[128];
    unsigned long long kb = 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f) && sscanf(line, "VmSize: %llu kB", &kb) != 1)
        ;
    fclose(f);
    return (uint64_t)kb * 1024;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (sysinfo(&si) != 0) return 0;
    uint64_t unit = si.mem_unit ? si.mem_unit : 1;
    m->ullTotalPhys = si.totalram * unit;
    m->ullAvailPhys = (si.freeram + si.bufferram) * unit;
    m->ullTotalPageFile = (si.totalram + si.totalswap) * unit;
    m->ullAvailPageFile = (si.freeram + si.bufferram + si.freeswap) * unit;
    m->ullTotalVirtual = (uint64_t)1 << 47;
    m->ullAvailVirtual = m->ullTotalVirtual - own_virtual_size();
    m->ullAvailExtendedVirtual = 0;
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
    return 1;
}

typedef struct {
    uint64_t ReadOperationCount, WriteOperationCount, OtherOperationCount,
             ReadTransferCount, WriteTransferCount, OtherTransferCount;
} IO_COUNTERS;

/* The handle does not name a Linux process, so the figures are this process's own. */
BOOL GetProcessIoCounters(void *process, IO_COUNTERS *io)
{
    char key[64];
    unsigned long long value;
    memset(io, 0, sizeof *io);
    FILE *f = fopen("/proc/self/io", "r");
    if (!f) return 0;
    while (fscanf(f, "%63[^:]: %llu\n", key, &value) == 2) {
        if (!strcmp(key, "syscr")) io->ReadOperationCount = value;
        else if (!strcmp(key, "syscw")) io->WriteOperationCount = value;
        else if (!strcmp(key, "rchar")) io->ReadTransferCount = value;
        else if (!strcmp(key, "wchar")) io->WriteTransferCount = value;
    }
    fclose(f);
    return 1;
}

BOOL GetSystemRegistryQuota(uint32_t *allowed, uint32_t *used)
{
    *allowed = 0;
    *used = 0;
    return 1;
}

/* The root is a drive name such as "C:\"; its serial is that of the root file system. */
BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *name, int nameSize, uint32_t *serial,
                           uint32_t *maxComponent, uint32_t *flags, WCHAR *fsName, int fsNameSize)
{
    struct statvfs st;
    if (statvfs("/", &st) != 0) return 0;
    if (serial) *serial = (uint32_t)st.f_fsid;
    if (maxComponent) *maxComponent = (uint32_t)st.f_namemax;
    if (flags) *flags = 0;
    if (name && nameSize > 0) name[0] = 0;
    if (fsName && fsNameSize > 0) fsName[0] = 0;
    return 1;
}

BOOL ProcessIdToSessionId(int processId, int *sessionId)
{
    *sessionId = 0;
    return 1;
}

int WTSGetActiveConsoleSessionId(void)
{
    return 0;
}

typedef struct {
    uint32_t dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    WCHAR szCSDVersion[128];
    uint16_t wServicePackMajor, wServicePackMinor, wSuiteMask;
    uint8_t wProductType, wReserved;
} OSVERSIONINFOEXW;

/* A workstation without terminal services. */
BOOL GetVersionExW(OSVERSIONINFOEXW *info)
{
    info->dwMajorVersion = 10;
    info->dwMinorVersion = 0;
    info->dwBuildNumber = 19045;
    info->dwPlatformId = 2;
    info->szCSDVersion[0] = 0;
    info->wServicePackMajor = info->wServicePackMinor = 0;
    info->wSuiteMask = 0x0100;
    info->wProductType = 1;
    return 1;
}

/* Process snapshots: a list of (pid, parent pid, name) read from /proc. */
typedef struct {
    uint32_t dwSize, cntUsage;
    int th32ProcessID;
    void *th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads;
    int th32ParentProcessID, pcPriClassBase;
    uint32_t dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

#define SNAPSHOT_MAGIC 0x534e4150u
typedef struct { uint32_t magic; int count, next; int *pid, *ppid; char (*name)[260]; } snapshot;

void *CreateToolhelp32Snapshot(uint32_t flags, int processId)
{
    snapshot *s = calloc(1, sizeof *s);
    s->magic = SNAPSHOT_MAGIC;
    DIR *d = opendir("/proc");
    struct dirent *e;
    int cap = 0;
    while (d && (e = readdir(d))) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        char path[300], line[512];
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        int pid = 0, ppid = 0;
        char name[260] = "";
        if (fgets(line, sizeof line, f)) {
            char *open = strchr(line, '('), *close = strrchr(line, ')');
            if (open && close && close > open) {
                pid = atoi(line);
                snprintf(name, sizeof name, "%.*s", (int)(close - open - 1), open + 1);
                sscanf(close + 2, "%*c %d", &ppid);
            }
        }
        fclose(f);
        if (!pid) continue;
        if (s->count == cap) {
            cap = cap ? cap * 2 : 256;
            s->pid = realloc(s->pid, cap * sizeof *s->pid);
            s->ppid = realloc(s->ppid, cap * sizeof *s->ppid);
            s->name = realloc(s->name, cap * sizeof *s->name);
        }
        s->pid[s->count] = pid;
        s->ppid[s->count] = ppid;
        memcpy(s->name[s->count], name, sizeof name);
        s->count++;
    }
    if (d) closedir(d);
    return s;
}

BOOL Process32NextW(void *handle, PROCESSENTRY32W *entry)
{
    snapshot *s = handle;
    if (s->next >= s->count) return 0;
    int i = s->next++;
    entry->th32ProcessID = s->pid[i];
    entry->th32ParentProcessID = s->ppid[i];
    int k = 0;
    for (; s->name[i][k] && k < 259; k++) entry->szExeFile[k] = (unsigned char)s->name[i][k];
    entry->szExeFile[k] = 0;
    return 1;
}

BOOL Process32FirstW(void *handle, PROCESSENTRY32W *entry)
{
    ((snapshot *)handle)->next = 0;
    return Process32NextW(handle, entry);
}

/* Process handles name a process id. */
#define PROCESS_MAGIC 0x50524f43u
typedef struct { uint32_t magic; int pid; } process_handle;

static process_handle *new_process_handle(int pid)
{
    process_handle *h = malloc(sizeof *h);
    h->magic = PROCESS_MAGIC;
    h->pid = pid;
    return h;
}

void *OpenProcess(uint32_t access, BOOL inherit, int processId)
{
    if (kill(processId, 0) != 0 && errno != EPERM) return NULL;
    return new_process_handle(processId);
}

/* Linux sets no exit code for a killed process: it ends by SIGKILL. */
BOOL TerminateProcess(void *handle, int exitCode)
{
    process_handle *h = handle;
    if (!h || h->magic != PROCESS_MAGIC) return 0;
    return kill(h->pid, SIGKILL) == 0;
}

typedef struct {
    void *hProcess, *hThread;
    int dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

static char *utf8_from_utf16(const WCHAR *w, size_t n)
{
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00); }
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { out = realloc(out, n * 4 + 1); *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F)); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

static size_t wlen(const WCHAR *w) { size_t n = 0; while (w[n]) n++; return n; }

/* Splits a Windows command line into arguments (quotes group, backslashes before a quote escape it). */
static char **split_command_line(const char *line, int *count)
{
    char **argv = calloc(strlen(line) + 2, sizeof *argv);
    int n = 0;
    const char *p = line;
    while (*p) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *arg = malloc(strlen(p) + 1), *a = arg;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            int slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (int i = 0; i < slashes / 2; i++) *a++ = '\\';
                if (slashes % 2) *a++ = '"'; else quoted = !quoted;
                p++;
            } else {
                for (int i = 0; i < slashes; i++) *a++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *a++ = *p++;
            }
        }
        *a = 0;
        argv[n++] = arg;
    }
    argv[n] = NULL;
    *count = n;
    return argv;
}

/* Starts the command line (a .NET program through mono) in a process of its own, detached from
 * the caller so that it is reaped when it ends, with the given environment and folder. */
BOOL CreateProcessW(const WCHAR *appName, WCHAR *cmdLine, void *pa, void *ta, BOOL inherit, uint32_t flags,
                    void *environment, const WCHAR *currentDirectory, void *startupInfo, PROCESS_INFORMATION *pi)
{
    const WCHAR *source = cmdLine ? cmdLine : appName;
    if (!source) { errno = EINVAL; return 0; }
    char *line = utf8_from_utf16(source, wlen(source));
    int argc;
    char **argv = split_command_line(line, &argc);
    if (argc == 0) { errno = EINVAL; return 0; }
    size_t first = strlen(argv[0]);
    if (first > 4 && strcasecmp(argv[0] + first - 4, ".exe") == 0) {
        memmove(argv + 1, argv, (argc + 1) * sizeof *argv);
        argv[0] = strdup("mono");
        argc++;
    }
    char **envp = NULL;
    if (environment && (flags & 0x400)) {
        const WCHAR *e = environment;
        int n = 0;
        for (const WCHAR *v = e; *v; v += wlen(v) + 1) n++;
        envp = calloc(n + 1, sizeof *envp);
        n = 0;
        for (const WCHAR *v = e; *v; v += wlen(v) + 1) envp[n++] = utf8_from_utf16(v, wlen(v));
    }
    char *dir = currentDirectory ? utf8_from_utf16(currentDirectory, wlen(currentDirectory)) : NULL;

    int fds[2];
    if (pipe2(fds, O_CLOEXEC) != 0) return 0;
    pid_t child = fork();
    if (child == 0) {
        pid_t grandchild = fork();
        if (grandchild == 0) {
            setsid();
            if (dir && chdir(dir) != 0) { int err = errno; write(fds[1], &err, sizeof err); _exit(127); }
            if (envp) execvpe(argv[0], argv, envp); else execvp(argv[0], argv);
            int err = errno;
            write(fds[1], &err, sizeof err);
            _exit(127);
        }
        int pid = grandchild;
        write(fds[1], &pid, sizeof pid);
        _exit(0);
    }
    close(fds[1]);
    int pid = -1, err = 0;
    if (child > 0) waitpid(child, NULL, 0);
    if (child < 0 || read(fds[0], &pid, sizeof pid) != sizeof pid || pid <= 0) { close(fds[0]); return 0; }
    if (read(fds[0], &err, sizeof err) == sizeof err) { close(fds[0]); errno = err; return 0; }
    close(fds[0]);
    pi->hProcess = new_process_handle(pid);
    pi->hThread = NULL;
    pi->dwProcessId = pid;
    pi->dwThreadId = 0;
    return 1;
}

/* Snapshots and process handles are freed; any other handle has nothing to release here. */
BOOL CloseHandle(void *handle)
{
    process_handle *h = handle;
    if (h && h->magic == PROCESS_MAGIC) { h->magic = 0; free(h); return 1; }
    snapshot *s = handle;
    if (!s) return 0;
    if (s->magic != SNAPSHOT_MAGIC) return 1;
    s->magic = 0;
    free(s->pid);
    free(s->ppid);
    free(s->name);
    free(s);
    return 1;
}

/* The error mode and the thread's execution state are kept; Linux shows no error boxes and the
 * stand-in holds no power requests. */
static uint32_t error_mode;
uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t previous = error_mode;
    error_mode = mode;
    return previous;
}

static uint32_t execution_state = 0x80000000u; /* ES_CONTINUOUS */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    return previous;
}

/* Waitable timers would have to be Mono wait handles, which a native library cannot make: none
 * is created (ERROR_NOT_SUPPORTED). */
void *CreateWaitableTimer(void *attributes, BOOL manualReset, const WCHAR *name) { errno = 50; return NULL; }
BOOL SetWaitableTimer(void *timer, int64_t *dueTime, int period, void *routine, void *arg, BOOL resume) { errno = 6; return 0; }
BOOL CancelWaitableTimer(void *timer) { errno = 6; return 0; }

/* Memory that the other stand-ins hand out with malloc. */
void *LocalFree(void *memory) { free(memory); return NULL; }
