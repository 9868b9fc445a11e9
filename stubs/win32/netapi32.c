/* Stand-in for netapi32.dll (Windows itself, the host) on Linux: the machine's domain is its NIS
 * domain name; a machine without one is not joined to a domain. Built with gcc into
 * libnetapi32.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
enum { NetSetupUnknownStatus, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName };

int NetGetJoinInformation(const WCHAR *server, WCHAR **name, int *status)
{
    char domain[256] = "";
    if (getdomainname(domain, sizeof domain - 1) != 0 || strcmp(domain, "(none)") == 0) domain[0] = 0;
    size_t n = strlen(domain);
    WCHAR *w = malloc((n + 1) * sizeof *w);
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)domain[i];
    *name = w;
    *status = n ? NetSetupDomainName : NetSetupUnjoined;
    return 0;
}

int NetApiBufferFree(void *buffer) { free(buffer); return 0; }
