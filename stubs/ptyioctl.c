/* Stand-in for the modem-control lines (RTS, DTR...) that a pseudo-terminal lacks.
   Preloaded with LD_PRELOAD so that Mono's SerialPort can open the pty of the drive stand-in:
   every ioctl goes to the real one, and only a TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC call that
   fails with ENOTTY is turned into success (TIOCMGET then reports no line set). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
