/*
 * Stand-in support: the COM ports of the Windows programs as POSIX ttys (see comport.h).
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

#include "comport.h"

static const struct { int baud; speed_t speed; } speeds[] = {
	{ 110, B110 }, { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 2400, B2400 },
	{ 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
	{ 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }
};

int comport_number(const char *name)
{
	const char *p = name;

	if (strncmp(p, "\\\\.\\", 4) == 0)
		p += 4;
	if (strncasecmp(p, "COM", 3) != 0 || !isdigit((unsigned char)p[3]))
		return -1;
	return atoi(p + 3);
}

void comport_path(int number, char *path, size_t size)
{
	const char *dir = getenv("SERIAL_PORT_DIR");

	if (dir != NULL && *dir != '\0')
		snprintf(path, size, "%s/COM%d", dir, number);
	else
		snprintf(path, size, "/dev/ttyS%d", number - 1);
}

int comport_open(int number)
{
	char path[4096];
	struct termios tio;
	int fd;

	comport_path(number, path, sizeof path);
	fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (fd < 0) {
		errno = (errno == EACCES || errno == EBUSY) ? COMPORT_ACCESS_DENIED : COMPORT_NOT_FOUND;
		return -1;
	}
	/* Like Windows, a port is opened by one handle at a time. */
	if (flock(fd, LOCK_EX | LOCK_NB) != 0 || tcgetattr(fd, &tio) != 0) {
		int error = errno == EWOULDBLOCK ? COMPORT_ACCESS_DENIED : COMPORT_NOT_FOUND;
		close(fd);
		errno = error;
		return -1;
	}
	cfmakeraw(&tio);
	tio.c_cflag |= CLOCAL | CREAD;
	tcsetattr(fd, TCSANOW, &tio);
	tcflush(fd, TCIOFLUSH);
	return fd;
}

speed_t comport_speed(int baud)
{
	for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
		if (speeds[i].baud == baud)
			return speeds[i].speed;
	return B0;
}

int comport_baud(speed_t speed)
{
	for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
		if (speeds[i].speed == speed)
			return speeds[i].baud;
	return 0;
}

int comport_set_baud(int fd, int baud)
{
	struct termios tio;
	speed_t speed = comport_speed(baud);

	if (speed == B0 || tcgetattr(fd, &tio) != 0)
		return -1;
	cfsetispeed(&tio, speed);
	cfsetospeed(&tio, speed);
	return tcsetattr(fd, TCSANOW, &tio);
}

long long comport_now_ms(void)
{
	struct timespec ts;

	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}
