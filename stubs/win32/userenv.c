/* Stand-in for userenv.dll (Windows itself, the host) on Linux: a user's environment block is
 * the environment of this process, as a Windows block of UTF-16 "name=value" strings ending in
 * an empty string. Built with gcc into libuserenv.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

extern char **environ;

int CreateEnvironmentBlock(uint16_t **block, void *token, int inherit)
{
    size_t total = 1;
    for (char **e = environ; *e; e++) total += 2 * strlen(*e) + 1;
    uint16_t *out = malloc(total * sizeof *out), *o = out;
    for (char **e = environ; *e; e++) {
        const unsigned char *c = (const unsigned char *)*e;
        while (*c) {
            /* UTF-8 to UTF-16. */
            uint32_t u = *c++;
            int more = u >= 0xF0 ? 3 : u >= 0xE0 ? 2 : u >= 0xC0 ? 1 : 0;
            if (more) u &= 0x3F >> more;
            for (; more && (*c & 0xC0) == 0x80; more--) u = (u << 6) | (*c++ & 0x3F);
            if (u >= 0x10000) { u -= 0x10000; *o++ = (uint16_t)(0xD800 + (u >> 10)); *o++ = (uint16_t)(0xDC00 + (u & 0x3FF)); }
            else *o++ = (uint16_t)u;
        }
        *o++ = 0;
    }
    *o = 0;
    *block = out;
    return 1;
}

int DestroyEnvironmentBlock(uint16_t *block)
{
    free(block);
    return 1;
}
