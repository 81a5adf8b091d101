/*
 * Stand-in for MSVCR100.dll, Microsoft's C runtime, which can't be had on Linux: only the members
 * that StreamCoder calls (new, delete, fopen, fclose, fread, fwrite, wcstombs). Built with gcc into
 * libMSVCR100.dll.so, the name under which Mono's DllImport finds "MSVCR100.dll".
 *
 * The native blocks keep pointers in 4-byte fields, so new gives out each block in a mapping of its
 * own below 2 GiB. A FILE is such a block holding the file descriptor; stdio is done over
 * open/read/write/close, so that no call here lands on the C library's own fopen and the like.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/mman.h>
#include <unistd.h>

#define LOW_BASE 0x01000000u
#define LOW_LIMIT 0x80000000u
#define HEADER 16u

static uintptr_t cursor = LOW_BASE;

void *new(unsigned size)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    size_t length = (size + HEADER + page - 1) / page * page;
    int wrapped = 0;
    for (;;) {
        if (cursor + length > LOW_LIMIT) {
            if (wrapped++)
                return NULL;
            cursor = LOW_BASE;
        }
        void *block = mmap((void *)cursor, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == (void *)cursor) {
            cursor += length;
            *(size_t *)block = length;
            return (char *)block + HEADER;
        }
        if (block != MAP_FAILED)
            munmap(block, length);
        cursor += page;
    }
}

void delete(void *pointer)
{
    if (pointer != NULL) {
        char *block = (char *)pointer - HEADER;
        munmap(block, *(size_t *)block);
    }
}

void *fopen(const char *path, const char *mode)
{
    int flags = mode[0] == 'r' ? O_RDONLY : O_WRONLY | O_CREAT | O_TRUNC;
    int descriptor = open(path, flags, 0666);
    if (descriptor < 0)
        return NULL;
    int *file = new(sizeof(int));
    if (file == NULL) {
        close(descriptor);
        return NULL;
    }
    *file = descriptor;
    return file;
}

int fclose(int *file)
{
    int result = close(*file);
    delete(file);
    return result == 0 ? 0 : -1;
}

unsigned fread(void *buffer, unsigned size, unsigned count, int *file)
{
    size_t total = (size_t)size * count, done = 0;
    while (done < total) {
        ssize_t got = read(*file, (char *)buffer + done, total - done);
        if (got < 0 && errno == EINTR)
            continue;
        if (got <= 0)
            break;
        done += (size_t)got;
    }
    return size == 0 ? 0 : (unsigned)(done / size);
}

unsigned fwrite(const void *buffer, unsigned size, unsigned count, int *file)
{
    size_t total = (size_t)size * count, done = 0;
    while (done < total) {
        ssize_t put = write(*file, (const char *)buffer + done, total - done);
        if (put < 0 && errno == EINTR)
            continue;
        if (put <= 0)
            break;
        done += (size_t)put;
    }
    return size == 0 ? 0 : (unsigned)(done / size);
}

/* Converts UTF-16 text (Windows' wchar_t) to UTF-8, writing at most count bytes; a character that
 * doesn't fit whole is not written. Returns the bytes written before the terminating zero, or
 * (unsigned)-1 on an unpaired surrogate. */
unsigned wcstombs(char *target, const uint16_t *source, unsigned count)
{
    unsigned written = 0;
    for (;;) {
        uint32_t c = *source++;
        unsigned char bytes[4];
        unsigned length;
        if (c >= 0xD800 && c < 0xDC00 && *source >= 0xDC00 && *source < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*source++ - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            return (unsigned)-1;
        if (c < 0x80) {
            bytes[0] = (unsigned char)c;
            length = 1;
        } else if (c < 0x800) {
            bytes[0] = (unsigned char)(0xC0 | c >> 6);
            bytes[1] = (unsigned char)(0x80 | (c & 0x3F));
            length = 2;
        } else if (c < 0x10000) {
            bytes[0] = (unsigned char)(0xE0 | c >> 12);
            bytes[1] = (unsigned char)(0x80 | (c >> 6 & 0x3F));
            bytes[2] = (unsigned char)(0x80 | (c & 0x3F));
            length = 3;
        } else {
            bytes[0] = (unsigned char)(0xF0 | c >> 18);
            bytes[1] = (unsigned char)(0x80 | (c >> 12 & 0x3F));
            bytes[2] = (unsigned char)(0x80 | (c >> 6 & 0x3F));
            bytes[3] = (unsigned char)(0x80 | (c & 0x3F));
            length = 4;
        }
        if (written + length > count)
            return written;
        for (unsigned i = 0; i < length; i++)
            target[written + i] = (char)bytes[i];
        if (c == 0)
            return written;
        written += length;
    }
}
