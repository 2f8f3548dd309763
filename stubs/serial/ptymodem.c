/*
 * Stand-in for a UART's modem lines on a pseudo-terminal, for the serial card-reader tests.
 * A pty has no modem lines: ioctl TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC on it fails with ENOTTY,
 * and so Mono's SerialPort.Open fails on the socat pty that stands in for the reader's COM port.
 * Preloaded (LD_PRELOAD) into the process that opens the port, this wraps ioctl: where the real
 * call fails with ENOTTY for one of those requests, it answers as a UART would (success; TIOCMGET
 * reports DSR, CTS and CD up). Every other call goes through unchanged.
 *   gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int saved_errno = errno;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
            errno = saved_errno;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            errno = saved_errno;
            return 0;
        }
    }
    return result;
}
