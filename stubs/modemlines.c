/*
 * Stand-in for a serial line's modem lines, preloaded (LD_PRELOAD) into mono when it runs
 * against stubs/controller.py. Mono's SerialPort.Open sets DTR and RTS with TIOCMGET and
 * TIOCMSET, which a pseudo-terminal refuses with ENOTTY: those two calls then report success
 * with no lines set. Every other call is passed on as it is.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);
	if (!real) {
		real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	}
	int result = real(fd, request, arg);
	if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
		if (request == TIOCMGET) {
			*(int *)arg = 0;
		}
		return 0;
	}
	return result;
}
