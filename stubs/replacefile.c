/*
 * Stand-in for kernel32's ReplaceFileW, which Mono on Linux does not have. AtomicReplace reaches it
 * through the dllmap in App.config. It takes the UTF-16 paths AtomicReplace passes: the destination
 * is kept under the backup name (a hard link), then the temporary file is renamed over the
 * destination in one step. On failure it returns false with errno, which Mono hands to
 * Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <stdio.h>

/* UTF-16 to a new UTF-8 string, surrogate pairs joined; NULL stays NULL. */
static char *utf8(const uint16_t *text)
{
    if (!text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = c;
        else if (c < 0x800) { *at++ = 0xC0 | c >> 6; *at++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *at++ = 0xE0 | c >> 12; *at++ = 0x80 | (c >> 6 & 0x3F); *at++ = 0x80 | (c & 0x3F); }
        else { *at++ = 0xF0 | c >> 18; *at++ = 0x80 | (c >> 12 & 0x3F); *at++ = 0x80 | (c >> 6 & 0x3F); *at++ = 0x80 | (c & 0x3F); }
    }
    *at = 0;
    return out;
}

int ReplaceFileW(const uint16_t *replaced, const uint16_t *replacement, const uint16_t *backup,
                 uint32_t flags, void *exclude, void *reserved)
{
    char *destination = utf8(replaced), *temporary = utf8(replacement), *kept = utf8(backup);
    int ok = access(destination, F_OK) == 0 && access(temporary, F_OK) == 0
        && (!kept || link(destination, kept) == 0);
    if (ok && rename(temporary, destination) != 0) {
        int error = errno;
        if (kept) unlink(kept);
        errno = error;
        ok = 0;
    }
    int error = errno;
    free(destination); free(temporary); free(kept);
    errno = error;
    return ok;
}
