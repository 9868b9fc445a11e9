/* Stand-in for advapi32.dll (Windows itself, the host) on Linux: process tokens name the Linux
 * user a process runs as, and that user's SID is S-1-22-1-<uid>, the form Windows gives Unix
 * users. A handle from the kernel32 stand-in's OpenProcess names its process; any other handle
 * (Mono's own process handles cannot be read from here) is taken as this process's. Privileges
 * are those of the user: root holds them all. Built with gcc into libadvapi32.so. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define PROCESS_MAGIC 0x50524f43u
#define TOKEN_MAGIC 0x544f4b4eu
typedef struct { uint32_t magic; int pid; } process_handle;
typedef struct { uint32_t magic; unsigned uid; } token;

static unsigned uid_of(int pid)
{
    char path[64], line[256];
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    FILE *f = fopen(path, "r");
    unsigned uid = (unsigned)-1;
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "Uid: %u", &uid) == 1) break;
    if (f) fclose(f);
    return uid;
}

BOOL OpenProcessToken(void *process, uint32_t access, void **out)
{
    process_handle *h = process;
    int pid = (h && (uintptr_t)h > 0xffff && h->magic == PROCESS_MAGIC) ? h->pid : getpid();
    unsigned uid = uid_of(pid);
    if (uid == (unsigned)-1) { errno = 6; /* ERROR_INVALID_HANDLE */ return 0; }
    token *t = malloc(sizeof *t);
    t->magic = TOKEN_MAGIC;
    t->uid = uid;
    *out = t;
    return 1;
}

/* TokenUser (1): a TOKEN_USER, the SID pointer followed by attributes, then the SID itself:
 * revision 1, two sub-authorities, authority 22, sub-authorities 1 and the uid. */
BOOL GetTokenInformation(void *handle, int infoClass, void *info, uint32_t length, uint32_t *returned)
{
    token *t = handle;
    if (!t || t->magic != TOKEN_MAGIC || infoClass != 1) { errno = 87; return 0; }
    uint32_t need = 16 + 16;
    *returned = need;
    if (!info || length < need) { errno = 122; /* ERROR_INSUFFICIENT_BUFFER */ return 0; }
    uint8_t *sid = (uint8_t *)info + 16;
    *(void **)info = sid;
    *(uint32_t *)((uint8_t *)info + 8) = 0;
    memset(sid, 0, 16);
    sid[0] = 1; sid[1] = 2; sid[7] = 22;
    *(uint32_t *)(sid + 8) = 1;
    *(uint32_t *)(sid + 12) = t->uid;
    return 1;
}

/* The string is freed with LocalFree (the kernel32 stand-in's free). */
BOOL ConvertSidToStringSid(const uint8_t *sid, WCHAR **out)
{
    char text[256];
    uint64_t authority = 0;
    for (int i = 2; i < 8; i++) authority = authority << 8 | sid[i];
    int n = snprintf(text, sizeof text, "S-%u-%llu", sid[0], (unsigned long long)authority);
    for (int i = 0; i < sid[1]; i++) n += snprintf(text + n, sizeof text - n, "-%u", *(const uint32_t *)(sid + 8 + 4 * i));
    WCHAR *w = malloc((n + 1) * sizeof *w);
    for (int i = 0; i <= n; i++) w[i] = (unsigned char)text[i];
    *out = w;
    return 1;
}

/* The privileges a Windows program asks for by name get a number of their own. */
BOOL LookupPrivilegeValue(const WCHAR *system, const WCHAR *name, int64_t *luid)
{
    int64_t hash = 0;
    for (int i = 0; name[i]; i++) hash = hash * 31 + name[i];
    *luid = hash & 0x7fffffff;
    return 1;
}

BOOL AdjustTokenPrivileges(void *handle, BOOL disableAll, void *newState, int length, void *previous, void *returned)
{
    token *t = handle;
    if (!t || t->magic != TOKEN_MAGIC) { errno = 6; return 0; }
    errno = t->uid == 0 ? 0 : 1300; /* ERROR_NOT_ALL_ASSIGNED */
    return 1;
}
