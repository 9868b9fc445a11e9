/* Stand-in for wininet.dll (Windows itself, the host) on Linux: the machine is connected when a
 * network interface other than loopback is up with an address. Built with gcc into
 * libwininet.so. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

typedef int BOOL;
#define INTERNET_CONNECTION_LAN 0x02
#define INTERNET_CONNECTION_OFFLINE 0x20

BOOL InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *i;
    int connected = 0;
    if (getifaddrs(&list) == 0) {
        for (i = list; i; i = i->ifa_next)
            if (i->ifa_addr && (i->ifa_flags & IFF_UP) && (i->ifa_flags & IFF_RUNNING) && !(i->ifa_flags & IFF_LOOPBACK))
                connected = 1;
        freeifaddrs(list);
    }
    *flags = connected ? INTERNET_CONNECTION_LAN : INTERNET_CONNECTION_OFFLINE;
    return connected;
}
