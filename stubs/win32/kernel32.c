/* Stand-in for the two kernel32.dll entry points that NativeRelease calls, for Mono on Linux,
   where kernel32.dll does not exist. Both do the real work. Strings cross as UTF-16, since the
   P/Invokes use CharSet.Unicode, and are converted to the file system's UTF-8 with iconv.
   Mono's own configuration maps kernel32.dll to the running program (__Internal), so this
   library is preloaded: LD_PRELOAD=libkernel32.so, found through LD_LIBRARY_PATH. */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* Converts in_size bytes between two encodings; returns the bytes written, or -1. */
static long convert(const char *to, const char *from, const char *in, size_t in_size, char *out, size_t out_size)
{
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) return -1;
    char *in_next = (char *)in, *out_next = out;
    size_t in_left = in_size, out_left = out_size;
    size_t result = iconv(cd, &in_next, &in_left, &out_next, &out_left);
    iconv_close(cd);
    return result == (size_t)-1 ? -1 : (long)(out_size - out_left);
}

/* Writes a NUL-terminated UTF-16 string as a NUL-terminated UTF-8 one; returns 0 on failure. */
static int to_utf8(const uint16_t *text, char *out, size_t out_size)
{
    size_t units = 0;
    while (text[units]) units++;
    long written = convert("UTF-8", "UTF-16LE", (const char *)text, units * 2, out, out_size - 1);
    if (written < 0) return 0;
    out[written] = 0;
    return 1;
}

/* Under Mono a FileStream's handle is its file descriptor, so /proc/self/fd/N names the real
   file, with links resolved. Returns the length in UTF-16 units without the terminator, the size
   needed with it when the buffer is too small, and 0 on failure, as the Win32 call does. */
uint32_t GetFinalPathNameByHandle(intptr_t handle, uint16_t *path, uint32_t size, uint32_t flags)
{
    (void)flags;
    char link[64], target[PATH_MAX];
    uint16_t wide[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%ld", (long)handle);
    ssize_t length = readlink(link, target, sizeof target);
    if (length <= 0 || length == (ssize_t)sizeof target) return 0;
    long bytes = convert("UTF-16LE", "UTF-8", target, (size_t)length, (char *)wide, sizeof wide);
    if (bytes < 0) return 0;
    uint32_t units = (uint32_t)(bytes / 2);
    if (units + 1 > size) return units + 1;
    memcpy(path, wide, (size_t)bytes);
    path[units] = 0;
    return units;
}

/* A rename that replaces the target, as flag 1 (MOVEFILE_REPLACE_EXISTING) asks; the flags are
   not read otherwise. Returns nonzero on success. */
int MoveFileEx(const uint16_t *source, const uint16_t *destination, uint32_t flags)
{
    (void)flags;
    char from[PATH_MAX], to[PATH_MAX];
    return to_utf8(source, from, sizeof from) && to_utf8(destination, to, sizeof to) && rename(from, to) == 0;
}
