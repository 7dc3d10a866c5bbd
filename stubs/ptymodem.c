/* Stand-in for a serial cable's modem lines on a pseudo-terminal, preloaded with LD_PRELOAD
 * into the process that opens the port. A pty has no modem lines, so Mono's SerialPort.Open
 * fails on TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ("Inappropriate ioctl for device").
 * On a pty these four succeed: the lines the program sets are kept, and DSR, CTS and CD are
 * reported as set. Every other call goes to the real ioctl.
 * A pty also always holds 8 data bits without parity, and glibc's tcsetattr refuses any other
 * character size or parity on it ("Invalid argument" for 7E2): on a pty tcsetattr sets the rest
 * and keeps them, and tcgetattr reports the character size and parity last asked for.
 * A speed outside the standard list goes through the serial driver's settings (TIOCGSERIAL,
 * TIOCSSERIAL), which a pty lacks: on a pty they are kept here, as for a UART whose base rate
 * is 115200. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>
#include <string.h>
#include <linux/serial.h>

static int linky = TIOCM_DTR | TIOCM_RTS;
static struct serial_struct seriovy = { .baud_base = 115200 };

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
    if ((req == TIOCGSERIAL || req == TIOCSSERIAL) && je_pty(fd)) {
        if (req == TIOCGSERIAL)
            memcpy(arg, &seriovy, sizeof seriovy);
        else
            memcpy(&seriovy, arg, sizeof seriovy);
        return 0;
    }
    return skutecny(fd, req, arg);
}

#define ZNAK (CSIZE | PARENB | PARODD | CMSPAR)
static tcflag_t znak[1024];
static char nastaven[1024];

int tcsetattr(int fd, int akce, const struct termios *t)
{
    static int (*skutecny)(int, int, const struct termios *);
    if (!skutecny)
        skutecny = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int r = skutecny(fd, akce, t);
    if (fd < 0 || fd >= 1024 || !je_pty(fd))
        return r;
    if (r != 0) {
        struct termios pty = *t;
        pty.c_cflag = (t->c_cflag & ~ZNAK) | CS8;
        r = skutecny(fd, akce, &pty);
    }
    if (r == 0) {
        znak[fd] = t->c_cflag & ZNAK;
        nastaven[fd] = 1;
    }
    return r;
}

int tcgetattr(int fd, struct termios *t)
{
    static int (*skutecny)(int, struct termios *);
    if (!skutecny)
        skutecny = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    int r = skutecny(fd, t);
    if (r == 0 && fd >= 0 && fd < 1024 && nastaven[fd] && je_pty(fd))
        t->c_cflag = (t->c_cflag & ~ZNAK) | znak[fd];
    return r;
}
