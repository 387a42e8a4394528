/* Stands in for the modem lines of the module's serial port: a pseudo-terminal has none.
   Loaded with LD_PRELOAD (see preload), it keeps the DTR/RTS state itself where ioctl TIOCMGET
   or TIOCMSET fails with ENOTTY, so SerialPort.DtrEnable works on the stand-in's pty. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)arg = lines;
        else
            lines = *(int *)arg;
        errno = 0;
        return 0;
    }
    return result;
}
