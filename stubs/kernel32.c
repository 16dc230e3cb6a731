/* Stand-in for kernel32.dll off Windows: only MoveFileEx, as src/ProfileSetup.cs declares it
   (UTF-16 paths, int flags, non-zero on success). It moves the file for real with the POSIX calls;
   a failure leaves errno set, which .NET reads back as the last Win32 error. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_WRITE_THROUGH 8
#define ERROR_ALREADY_EXISTS 183

/* UTF-16 to UTF-8, as .NET itself names files here; the caller frees the result. */
static char *utf8(const unsigned short *s) {
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(3 * n + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned long c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static int move(const char *source, const char *destination, int flags) {
    if (flags & MOVEFILE_REPLACE_EXISTING) {
        if (rename(source, destination) != 0) return 0;
    } else {
        /* link() fails on an existing destination, so nothing is ever overwritten. */
        if (link(source, destination) != 0) {
            if (errno == EEXIST) errno = ERROR_ALREADY_EXISTS;
            return 0;
        }
        if (unlink(source) != 0) return 0;
    }
    if (flags & MOVEFILE_WRITE_THROUGH) {
        const char *slash = strrchr(destination, '/');
        char *folder = slash ? strndup(destination, slash == destination ? 1 : (size_t)(slash - destination)) : strdup(".");
        int fd = folder ? open(folder, O_RDONLY | O_DIRECTORY) : -1;
        free(folder);
        if (fd < 0) return 0;
        int synced = fsync(fd) == 0;
        close(fd);
        return synced;
    }
    return 1;
}

int MoveFileEx(const unsigned short *source, const unsigned short *destination, int flags) {
    char *from = utf8(source), *to = utf8(destination);
    int result = from && to ? move(from, to, flags) : (errno = ENOMEM, 0);
    free(from);
    free(to);
    return result;
}
