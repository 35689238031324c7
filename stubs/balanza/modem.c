/* Stand-in for the modem lines (DTR, RTS, CTS, DSR, CD) of a serial port, for the scale's
 * pseudo-terminal (balanza.sh): a pty has none, so the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls
 * that Mono's SerialPort.Open sends fail there with ENOTTY. Loaded with LD_PRELOAD, this keeps those
 * lines in a variable when, and only when, the real ioctl fails so; every other call is the real one.
 * Built by stubs/entorno.sh: gcc -shared -fPIC -o modem.so modem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lineas = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long pedido, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, pedido);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, pedido, arg);
    if (r == -1 && errno == ENOTTY && arg) {
        switch (pedido) {
        case TIOCMGET: *(int *)arg = lineas; return 0;
        case TIOCMSET: lineas = *(int *)arg; return 0;
        case TIOCMBIS: lineas |= *(int *)arg; return 0;
        case TIOCMBIC: lineas &= ~*(int *)arg; return 0;
        }
    }
    return r;
}
