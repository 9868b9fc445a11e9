/* Stand-in for wtsapi32.dll (Windows itself, the host) on Linux: there is one session, 0, the
 * console, where every process runs; a console session has no remote client, so its client name
 * is empty. Built with gcc into libwtsapi32.so. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define WTSClientName 10

BOOL WTSQuerySessionInformation(void *server, int session, int infoClass, void **buffer, int *bytes)
{
    if (session != 0 && session != -1) { errno = 2; return 0; }
    if (infoClass != WTSClientName) { errno = 50; /* ERROR_NOT_SUPPORTED */ return 0; }
    *buffer = calloc(1, sizeof(WCHAR));
    *bytes = sizeof(WCHAR);
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }
