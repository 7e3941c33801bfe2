/*
 * Stand-in support, not part of the product: an LD_PRELOAD shim for the process that opens a
 * pseudo-terminal as a serial port (the server with the GSM modem stand-in). Mono's SerialPort
 * sets the modem lines (DTR, RTS) with ioctl, which a pseudo-terminal refuses; this lets
 * TIOCMBIS, TIOCMBIC, TIOCMGET and TIOCMSET succeed when the real call fails (TIOCMGET then
 * reports CTS, DSR and carrier up). Every other call is passed through unchanged.
 *
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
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
    int ret;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == 0)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET && arg != 0)
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
        errno = 0;
        ret = 0;
    }
    return ret;
}
