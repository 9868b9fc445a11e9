/* Stand-in for the native library KiowareLib.dll (an outside product): its machine-id export
 * (ordinal 13, mapped to GetMachineIds in DormeRo.Shared.dll.config). The ids are the bytes of
 * this machine's /etc/machine-id. Built with gcc into libKiowareLib.so. */
#include <stdint.h>
#include <stdio.h>

int GetMachineIds(uint8_t *ids, uint32_t *length)
{
    char hex[33] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f) { *length = 0; return 0; }
    int got = fscanf(f, "%32s", hex);
    fclose(f);
    uint32_t n = 0;
    for (int i = 0; got == 1 && hex[2 * i] && hex[2 * i + 1] && n < 16 && n < *length; i++) {
        unsigned b;
        if (sscanf(hex + 2 * i, "%2x", &b) != 1) break;
        ids[n++] = (uint8_t)b;
    }
    *length = n;
    return n > 0;
}
