/* Stand-in for the native licence library AndroidKioWareLib.dll, an outside product that cannot
 * be had. System codes are computed from the machine ids and version given; every licence is
 * refused: validation and licence properties answer ErrLic ("License Key is invalid"). Built with
 * gcc into libAndroidKioWareLib.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ErrNone = 0, ErrSysCode = 4, ErrLic = 7 };

static const char Digits[] = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";

/* A 9-character code: the version in 3 characters, then 6 from the machine id bytes. */
int GetVersionedSysCode(char *ret10, int version, const uint8_t *machineId6)
{
    if (!ret10 || !machineId6 || version < 0) return ErrSysCode;
    unsigned v = (unsigned)version;
    for (int i = 2; i >= 0; i--) { ret10[i] = Digits[v % 34]; v /= 34; }
    for (int i = 0; i < 6; i++) ret10[3 + i] = Digits[machineId6[i] % 34];
    ret10[9] = 0;
    return ErrNone;
}

/* Takes a code made by GetVersionedSysCode apart: the 3 system characters and the version. */
int SplitVersionedSysCode(const char *code, char *sysRet4, int *version)
{
    *version = 0;
    if (!code || strlen(code) != 9) return ErrSysCode;
    for (int i = 0; i < 3; i++) {
        const char *d = strchr(Digits, code[i]);
        if (!d || !*d) return ErrSysCode;
        *version = *version * 34 + (int)(d - Digits);
    }
    memcpy(sysRet4, code + 3, 3);
    sysRet4[3] = 0;
    return ErrNone;
}

int ValidateShortLicenseSz(const char *license, const uint8_t *machineIds, uint32_t machineIdsSize,
                           uint32_t version, uint32_t type, uint32_t model, const char *company)
{
    return ErrLic;
}

int GetLicenseProperties(const char *license, uint32_t *year, uint32_t *month, uint32_t *day)
{
    *year = *month = *day = 0;
    return ErrLic;
}
