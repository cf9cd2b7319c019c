/*
 * Stand-in for mbcut.dll, the vendor's native library that gives UniqueMachineIDGetter a unique machine id.
 * GetUniqueMachineId(buffer, size) returns the byte size of the id as UTF-16LE (no terminator) and writes it
 * into buffer when buffer is large enough. The id is /etc/machine-id written as an upper-case GUID.
 * Returns 0 (errno set) when /etc/machine-id cannot be read or is not 32 hex digits.
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ID_CHARS 36 /* 8-4-4-4-12 */

uint32_t GetUniqueMachineId(void *buffer, uint32_t size)
{
    char hex[33];
    char id[ID_CHARS + 1];
    FILE *f = fopen("/etc/machine-id", "r");
    if (f == NULL)
        return 0;
    size_t n = fread(hex, 1, 32, f);
    fclose(f);
    if (n != 32) {
        errno = EINVAL;
        return 0;
    }
    hex[32] = '\0';
    for (int i = 0; i < 32; i++) {
        if (!isxdigit((unsigned char)hex[i])) {
            errno = EINVAL;
            return 0;
        }
        hex[i] = (char)toupper((unsigned char)hex[i]);
    }
    snprintf(id, sizeof id, "%.8s-%.4s-%.4s-%.4s-%.12s", hex, hex + 8, hex + 12, hex + 16, hex + 20);

    uint32_t needed = ID_CHARS * 2;
    if (buffer != NULL && size >= needed) {
        unsigned char *out = buffer;
        for (int i = 0; i < ID_CHARS; i++) {
            out[2 * i] = (unsigned char)id[i];
            out[2 * i + 1] = 0;
        }
    }
    return needed;
}
