/*
 * Stand-in for a serial device's modem control lines (DTR, RTS, ...), loaded with LD_PRELOAD.
 * A pseudo-terminal made by socat stands in for the device, but it has no modem lines, so the
 * TIOCMGET/TIOCMSET ioctls that Mono's SerialPort uses fail with ENOTTY. This ioctl calls the
 * real one and, only where that fails with ENOTTY for a modem-line request, keeps the line bits
 * in memory for that descriptor and succeeds.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);

	if (!real_ioctl)
	{
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	}
	int result = real_ioctl(fd, request, arg);
	if (result == 0 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS)
	{
		return result;
	}

	int *bits = (int *)arg;
	switch (request)
	{
	case TIOCMGET:
		*bits = lines[fd];
		return 0;
	case TIOCMSET:
		lines[fd] = *bits;
		return 0;
	case TIOCMBIS:
		lines[fd] |= *bits;
		return 0;
	case TIOCMBIC:
		lines[fd] &= ~*bits;
		return 0;
	}
	return result;
}
