/* Stand-in for a serial cable's modem lines, for tests and tries only: socat's pty pair is the
 * null-modem cable, and a pty refuses the modem-line ioctls that Mono's SerialPort.Open makes
 * (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC). Preloaded (LD_PRELOAD), this answers those four with
 * success, no lines set, but only where the real call failed with ENOTTY. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int rc;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
