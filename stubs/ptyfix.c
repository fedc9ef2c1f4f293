/*
 * Part of the bench stand-in (stubs/): a library preloaded (LD_PRELOAD) into the program only
 * where the stand-in's pseudo-terminal serves as the DUT's serial port. Mono's SerialPort needs
 * two things that a pseudo-terminal lacks:
 *  - Open sets and reads the modem lines (TIOCMGET, TIOCMSET, ...), which fail on a pty with
 *    ENOTTY and make Open throw: here they succeed, and TIOCMGET reads no line set.
 *  - ReadExisting with nothing waiting asks FIONREAD (0), then polls the port with no timeout
 *    before reading 0 bytes, so it blocks until a byte comes, where the program expects "" at
 *    once, as on Windows: here that poll, on the same thread and port, returns at once.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>

/* The port whose FIONREAD last gave 0 on this thread, or -1. */
static __thread int empty_fd = -1;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    if (request == FIONREAD)
        empty_fd = (r == 0 && *(int *)arg == 0) ? fd : -1;
    return r;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);

    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    if (nfds == 1 && fds[0].fd == empty_fd) {
        empty_fd = -1;
        fds[0].revents = fds[0].events & POLLIN;
        return 1;
    }
    return real_poll(fds, nfds, timeout);
}
