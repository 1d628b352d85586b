/*
 * Stand-in support: the COM ports of the Windows programs as POSIX ttys. Shared by the serial-port
 * stand-in (libkernel32.so), the loader library stand-in (libload432s.so) and the receiver
 * stand-in (receiver).
 *
 * Port n is the file COMn in the folder that the environment variable SERIAL_PORT_DIR names, or,
 * with the variable unset, /dev/ttyS(n-1).
 */
#ifndef COMPORT_H
#define COMPORT_H

#include <termios.h>

/* The Windows error numbers that a failed open leaves. */
#define COMPORT_NOT_FOUND 2
#define COMPORT_ACCESS_DENIED 5

/* The port number in "COMn", "COMn:" or "\\.\COMn"; -1 for another name. */
int comport_number(const char *name);
/* The tty path of port n into path. */
void comport_path(int number, char *path, size_t size);
/* Opens port n alone, raw; on failure -1, with errno set to a Windows error number. */
int comport_open(int number);
/* The termios speed of a baud rate, or B0. */
speed_t comport_speed(int baud);
/* The baud rate of a termios speed, or 0. */
int comport_baud(speed_t speed);
/* Sets the tty's baud rate; -1 for a rate it doesn't take. */
int comport_set_baud(int fd, int baud);
/* A monotonic clock in milliseconds, for timeouts. */
long long comport_now_ms(void);

#endif
