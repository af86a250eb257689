/*
 * Stand-in for a serial cable's modem lines (LD_PRELOAD; not part of PCSetup).
 * A pty has no modem lines: it answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with
 * ENOTTY, and Mono's SerialPort then fails to open it. Where the real ioctl
 * says ENOTTY, this answers those four from lines kept in memory.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET: *arg = lines; return 0;
        case TIOCMSET: lines = *arg; return 0;
        case TIOCMBIS: lines |= *arg; return 0;
        case TIOCMBIC: lines &= ~*arg; return 0;
        }
    }
    return result;
}
