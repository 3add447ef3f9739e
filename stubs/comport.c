// Stand-in for a serial device's modem lines, preloaded with LD_PRELOAD: where a pseudo-terminal
// refuses TIOCMGET or TIOCMSET, the line state is kept here, as a UART keeps it.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (!realIoctl)
    {
        realIoctl = dlsym(RTLD_NEXT, "ioctl");
    }
    int result = realIoctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && request == TIOCMSET)
    {
        modemLines = *arg;
        return 0;
    }
    if (result == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        *arg = modemLines;
        return 0;
    }
    return result;
}
