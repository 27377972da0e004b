/* Stand-in for a real serial port's modem-control lines, loaded with LD_PRELOAD into the station program and the
 * device stand-in. A pseudo-terminal (the socat line standing in for the RS-485 cable) has no modem-control lines,
 * so Mono's SerialPort fails to open it ("Inappropriate ioctl for device"). Here TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * succeed (with no line set) when the real call fails with ENOTTY or EINVAL; every other call passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
