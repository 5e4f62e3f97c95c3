/* Stand-in for the modem lines of a USB serial port: an LD_PRELOAD library for Mono.
 * Mono's SerialPort.Open sets DTR through ioctl TIOCMGET/TIOCMSET, which a pseudo-terminal
 * refuses; the device stand-ins sit on pseudo-terminals, so these requests are answered here
 * for a terminal that refuses them. Everything else goes to the real ioctl.
 * Build: gcc -shared -fPIC -o libptyfix.so ptyfix.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int result;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result == -1 && isatty(fd)) {
		switch (request) {
		case TIOCMGET: *(int *)arg = lines; return 0;
		case TIOCMSET: lines = *(int *)arg; return 0;
		case TIOCMBIS: lines |= *(int *)arg; return 0;
		case TIOCMBIC: lines &= ~*(int *)arg; return 0;
		}
	}
	return result;
}
