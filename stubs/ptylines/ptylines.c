/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS, CTS, DSR, ...), for a pseudo-terminal.
 *
 * A pseudo-terminal pair from socat stands in for a serial port here, but it has no modem lines and
 * refuses the ioctls that read and set them (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) with ENOTTY,
 * so System.IO.Ports fails to set DtrEnable and RtsEnable on it. Loaded with LD_PRELOAD, this library
 * wraps ioctl: only where the real call fails with ENOTTY for one of those four requests does it keep
 * the line bits itself, one set for each file descriptor, and return 0. Every other call goes through unchanged.
 *
 * Build: gcc -shared -fPIC -o libptylines.so stubs/ptylines/ptylines.c -ldl
 * Use:   LD_PRELOAD=/path/to/libptylines.so <program>
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS)
        return result;

    int *bits = arg;
    switch (request)
    {
    case TIOCMGET: *bits = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    default: return result;
    }
}
