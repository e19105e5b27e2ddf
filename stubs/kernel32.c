/* Stand-in for Windows' kernel32.dll, for running libUsbContorl under Mono off Windows: CreateFileW, ReadFile,
   WriteFile and CloseHandle on POSIX file descriptors. A "device" is any file that open() can open: a regular file
   records what is written, a FIFO or a pseudo-terminal gives back what another process writes into it. */
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;

/* Writes the NUL-ended UTF-16 string src into dst as UTF-8, with glibc's iconv; returns 0 when it can't. */
static int utf16_to_utf8(const WCHAR *src, char *dst, size_t size)
{
    size_t length = 0;
    while (src[length])
    {
        length++;
    }
    char *in = (char *)src;
    size_t in_left = length * sizeof(WCHAR), out_left = size - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t result = iconv(cd, &in, &in_left, &dst, &out_left);
    iconv_close(cd);
    *dst = 0;
    return result != (size_t)-1;
}

/* Opens an existing path for reading and writing (as OPEN_EXISTING), writes going to its end as on a printer's paper;
   -1 (INVALID_HANDLE_VALUE) when it can't. */
intptr_t CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags,
                     void *templ)
{
    char path[4096];
    if (!utf16_to_utf8(name, path, sizeof path))
    {
        return -1;
    }
    return open(path, O_RDWR | O_APPEND | O_NOCTTY);
}

BOOL WriteFile(intptr_t handle, const void *buffer, DWORD length, DWORD *written, void *overlapped)
{
    ssize_t n = write((int)handle, buffer, length);
    *written = n < 0 ? 0 : (DWORD)n;
    return n >= 0;
}

/* Blocks until some bytes arrive; 0 bytes read with TRUE at the end of a file, as Windows does. */
BOOL ReadFile(intptr_t handle, void *buffer, DWORD length, DWORD *read_count, void *overlapped)
{
    ssize_t n = read((int)handle, buffer, length);
    *read_count = n < 0 ? 0 : (DWORD)n;
    return n >= 0;
}

BOOL CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
