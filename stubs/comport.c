// Stand-in for a serial device's modem-control lines, preloaded with LD_PRELOAD. A pseudo-terminal
// refuses TIOCMGET and TIOCMSET with ENOTTY; here the line state is kept as a UART keeps it, so
// Mono's SerialPort can open the pseudo-terminal that stands in for a COM port.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

static int modemLines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (realIoctl == NULL)
    {
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = realIoctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && request == TIOCMSET)
    {
        modemLines = *(int *)arg;
        return 0;
    }
    if (result == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        *(int *)arg = modemLines;
        return 0;
    }
    return result;
}
