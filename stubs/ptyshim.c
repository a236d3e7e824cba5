/*
 * ptyshim: an LD_PRELOAD library for tries and tests on Linux only. Mono's SerialPort.Open sets
 * DTR/RTS with TIOCMGET/TIOCMSET, which a pseudo-terminal refuses ("Inappropriate ioctl for
 * device"), so TELLETRA could not open the socat pty pairs that stand in for its serial
 * interfaces. When the real ioctl fails with ENOTTY or EINVAL, the modem-line requests succeed
 * here instead (TIOCMGET reports DTR|RTS|CTS|DSR); every other call passes through unchanged.
 * Not needed with real serial devices.
 *
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 * Use:   LD_PRELOAD="$PWD/stubs/ptyshim.so" mono TELLETRA.exe   (the path must be absolute)
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list args;
    void *argp;
    int result;

    va_start(args, request);
    argp = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argp);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)) {
        switch (request) {
        case TIOCMGET:
            if (argp)
                *(int *)argp = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return result;
}
