/*
 * Stands in for Windows' SendInput (user32.dll), the keyboard device that the volume and media
 * keys go to. Mono loads it as libuser32.so from the program's folder. Each keyboard record is
 * written as one line, "SendInput vk=0xAF down" or "... up", appended to the file that
 * RIB_INPUT_LOG names, or to stderr when it is unset. Records are read where MediaController's
 * Input and KeyboardInput put them on 64-bit: type at byte 0, key at 8, flags at 12.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

unsigned int SendInput(unsigned int count, const unsigned char *inputs, int size)
{
    const char *path = getenv("RIB_INPUT_LOG");
    FILE *out = path != NULL && *path != '\0' ? fopen(path, "a") : stderr;
    if (out == NULL) out = stderr;
    for (unsigned int i = 0; i < count; i++)
    {
        const unsigned char *record = inputs + (size_t)i * (size_t)size;
        uint32_t type, flags;
        uint16_t key;
        memcpy(&type, record, sizeof type);
        memcpy(&key, record + 8, sizeof key);
        memcpy(&flags, record + 12, sizeof flags);
        if (type == 1) fprintf(out, "SendInput vk=0x%02X %s\n", key, (flags & 0x0002) ? "up" : "down");
    }
    if (out == stderr) fflush(out);
    else fclose(out);
    return count;
}
