/* Stand-in for modem lines that a pseudo-terminal lacks: a library for LD_PRELOAD. Debian's Mono 6.8
 * refuses to open a serial port whose TIOCMGET fails with ENOTTY, as it does on a pseudo-terminal here.
 * Where the real ioctl fails so for TIOCMGET, this reports no modem line set and succeeds; every other
 * call goes on to the real ioctl unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && request == TIOCMGET) {
        *(int *)arg = 0;
        return 0;
    }
    return result;
}
