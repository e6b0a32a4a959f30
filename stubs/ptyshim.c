/*
 * Stand-in for a serial driver's modem lines, loaded with LD_PRELOAD.
 * Mono's SerialPort reads and sets the modem lines when it opens a port; on a pseudo-terminal
 * the kernel answers those requests with ENOTTY, so a pty could not stand in for the board's
 * line. Here TIOCMGET answers "all lines low" and TIOCMSET is accepted on a terminal that has
 * no modem lines; every other request goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd)) {
        if (request == TIOCMGET) {
            *(int *)arg = 0;
            return 0;
        }
        if (request == TIOCMSET)
            return 0;
    }
    return result;
}
