/*
 * Stand-in for the three kernel32.dll functions that PatchTool's NodeJsCompiler.ResolveCanonicalPath
 * calls through P/Invoke (DllImport "kernel32.dll", CharSet.Unicode):
 *   HANDLE CreateFileW(LPCWSTR name, DWORD access, DWORD share, LPSECURITY_ATTRIBUTES sa,
 *                      DWORD disposition, DWORD flags, HANDLE template)
 *   DWORD  GetFinalPathNameByHandleW(HANDLE file, LPWSTR path, DWORD cch, DWORD flags)
 *   BOOL   CloseHandle(HANDLE handle)
 * Strings are UTF-16 both ways, as the marshaller passes them. CreateFileW opens the file or folder
 * with open(2) (O_PATH, so folders open too) and hands back the descriptor as the handle, or
 * INVALID_HANDLE_VALUE (-1) with errno set; GetFinalPathNameByHandleW reads the descriptor's final
 * path from /proc/self/fd/N and writes it in the form Windows gives for flags 0
 * (FILE_NAME_NORMALIZED | VOLUME_NAME_DOS): "\\?\" and the path. Like Windows it returns the
 * length without the terminating zero, or the size needed (with the zero) when cch is too small.
 *
 * On Linux the runtime binds the names as written in the DllImport (no "W" is added), so the
 * functions are also exported as CreateFile and GetFinalPathNameByHandle.
 *
 * Build: gcc -shared -fPIC -O2 -o OUT/kernel32.dll.so stubs/kernel32/kernel32.c
 * For DllImport("kernel32.dll") the .NET runtime on Linux tries kernel32.dll.so,
 * libkernel32.dll.so, kernel32.dll and libkernel32.dll, first beside the calling assembly, then
 * through dlopen (LD_LIBRARY_PATH, the system folders).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef intptr_t HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)-1)

/* UTF-16 to UTF-8; returns a malloc'd string or NULL (errno set). */
static char *to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (room for cap units); returns the units written, without a zero. */
static size_t to_utf16(const unsigned char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 1 < cap) {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            n += 2;
        } else {
            if (out && n < cap)
                out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disposition,
                   DWORD flags, HANDLE template_file)
{
    (void)access, (void)share, (void)sa, (void)disposition, (void)flags, (void)template_file;
    if (!name) {
        errno = EINVAL;
        return INVALID_HANDLE_VALUE;
    }
    char *path = to_utf8(name);
    if (!path)
        return INVALID_HANDLE_VALUE;
    int fd = open(path, O_PATH | O_CLOEXEC);
    free(path);
    return fd < 0 ? INVALID_HANDLE_VALUE : (HANDLE)fd;
}

DWORD GetFinalPathNameByHandleW(HANDLE file, WCHAR *buffer, DWORD cch, DWORD flags)
{
    (void)flags;
    char link[64], target[4096 + 4] = "\\\\?\\";
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    ssize_t len = readlink(link, target + 4, sizeof target - 5);
    if (len < 0)
        return 0;
    target[4 + len] = 0;
    size_t units = to_utf16((const unsigned char *)target, NULL, 0);
    if (!buffer || units + 1 > cch)
        return (DWORD)(units + 1);
    to_utf16((const unsigned char *)target, buffer, cch);
    buffer[units] = 0;
    return (DWORD)units;
}

HANDLE CreateFile(const WCHAR *, DWORD, DWORD, void *, DWORD, DWORD, HANDLE)
    __attribute__((alias("CreateFileW")));
DWORD GetFinalPathNameByHandle(HANDLE, WCHAR *, DWORD, DWORD)
    __attribute__((alias("GetFinalPathNameByHandleW")));

BOOL CloseHandle(HANDLE handle)
{
    return close((int)handle) == 0;
}
