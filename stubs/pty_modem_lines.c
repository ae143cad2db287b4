/*
 * Stand-in for a USB-serial adapter's modem lines on a pseudo-terminal.
 *
 * Mono's SerialPort.Open reads and sets the modem lines (DTR, RTS) with
 * TIOCMGET/TIOCMSET, which a pseudo-terminal refuses. Preloaded with
 * LD_PRELOAD into the process that opens the port, this answers those
 * requests on a terminal as an adapter with nothing on its lines would:
 * the lines read as 0 and setting them succeeds. Every other call is
 * passed through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *argument;
    int result;
    int saved_errno;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    saved_errno = errno;
    if (result == -1 && (saved_errno == ENOTTY || saved_errno == EINVAL) && isatty(fd))
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)argument = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    errno = saved_errno;
    return result;
}
