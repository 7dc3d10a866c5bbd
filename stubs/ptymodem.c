/* Stand-in for a serial cable's modem lines on a pseudo-terminal, preloaded with LD_PRELOAD
 * into the process that opens the port. A pty has no modem lines, so Mono's SerialPort.Open
 * fails on TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ("Inappropriate ioctl for device").
 * On a pty these four succeed: the lines the program sets are kept, and DSR, CTS and CD are
 * reported as set. Every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int linky = TIOCM_DTR | TIOCM_RTS;

static int je_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long req, ...)
{
    static int (*skutecny)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!skutecny)
        skutecny = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    if ((req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC) && je_pty(fd)) {
        int *v = (int *)arg;
        if (req == TIOCMGET)
            *v = linky | TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        else if (req == TIOCMSET)
            linky = *v;
        else if (req == TIOCMBIS)
            linky |= *v;
        else
            linky &= ~*v;
        return 0;
    }
    return skutecny(fd, req, arg);
}
