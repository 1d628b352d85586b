/*
 * Stand-in for the serial-port calls of Windows' kernel32.dll, done over a POSIX tty (comport.h
 * says which tty a COM port is). Mono loads it as libkernel32.so through the dllmap in the
 * programs' App.config. Only the calls that the programs make are here.
 */
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#include "comport.h"

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define MAXDWORD 0xffffffffu
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define PURGE_TXCLEAR 0x4
#define PURGE_RXCLEAR 0x8
#define MAX_HANDLES 1024

/* Windows' DCB: the flags word holds fBinary in bit 0. */
typedef struct {
	DWORD DCBlength;
	DWORD BaudRate;
	DWORD flags;
	uint16_t wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits;
	char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	uint16_t wReserved1;
} DCB;

typedef struct {
	DWORD ReadIntervalTimeout;
	DWORD ReadTotalTimeoutMultiplier;
	DWORD ReadTotalTimeoutConstant;
	DWORD WriteTotalTimeoutMultiplier;
	DWORD WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

static COMMTIMEOUTS timeouts[MAX_HANDLES];
static int last_error;

/* Leaves a Windows error number where GetLastError and Mono's GetLastWin32Error find it. */
static BOOL fail(int error)
{
	last_error = error;
	errno = error;
	return 0;
}

static int valid(HANDLE handle)
{
	return handle >= 0 && handle < MAX_HANDLES;
}

HANDLE CreateFile(const char *name, DWORD access, DWORD share, void *security, DWORD disposition,
	DWORD flags, HANDLE templateFile)
{
	int number = comport_number(name);
	int fd;

	if (number < 0) {
		fail(COMPORT_NOT_FOUND);
		return INVALID_HANDLE_VALUE;
	}
	fd = comport_open(number);
	if (fd < 0 || fd >= MAX_HANDLES) {
		if (fd >= 0)
			close(fd);
		fail(fd < 0 ? errno : COMPORT_ACCESS_DENIED);
		return INVALID_HANDLE_VALUE;
	}
	memset(&timeouts[fd], 0, sizeof timeouts[fd]);
	return fd;
}

BOOL CloseHandle(HANDLE handle)
{
	if (!valid(handle) || close(handle) != 0)
		return fail(ERROR_INVALID_HANDLE);
	return 1;
}

BOOL GetCommState(HANDLE handle, DCB *dcb)
{
	struct termios tio;

	if (!valid(handle) || tcgetattr(handle, &tio) != 0)
		return fail(ERROR_INVALID_HANDLE);
	memset(dcb, 0, sizeof *dcb);
	dcb->DCBlength = sizeof *dcb;
	dcb->BaudRate = comport_baud(cfgetospeed(&tio));
	dcb->flags = 1;
	switch (tio.c_cflag & CSIZE) {
	case CS5: dcb->ByteSize = 5; break;
	case CS6: dcb->ByteSize = 6; break;
	case CS7: dcb->ByteSize = 7; break;
	default: dcb->ByteSize = 8; break;
	}
	dcb->Parity = (tio.c_cflag & PARENB) ? ((tio.c_cflag & PARODD) ? 1 : 2) : 0;
	dcb->StopBits = (tio.c_cflag & CSTOPB) ? 2 : 0;
	return 1;
}

BOOL SetCommState(HANDLE handle, const DCB *dcb)
{
	static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
	struct termios tio;
	speed_t speed = comport_speed(dcb->BaudRate);

	if (!valid(handle) || tcgetattr(handle, &tio) != 0)
		return fail(ERROR_INVALID_HANDLE);
	if (speed == B0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
		return fail(ERROR_INVALID_PARAMETER);
	cfsetispeed(&tio, speed);
	cfsetospeed(&tio, speed);
	tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
	tio.c_cflag |= sizes[dcb->ByteSize - 5];
	if (dcb->Parity != 0)
		tio.c_cflag |= PARENB;
	if (dcb->Parity == 1 || dcb->Parity == 3)
		tio.c_cflag |= PARODD;
	if (dcb->Parity >= 3)
		tio.c_cflag |= CMSPAR;
	if (dcb->StopBits != 0)
		tio.c_cflag |= CSTOPB;
	if (tcsetattr(handle, TCSANOW, &tio) != 0)
		return fail(ERROR_INVALID_PARAMETER);
	return 1;
}

BOOL GetCommTimeouts(HANDLE handle, COMMTIMEOUTS *commTimeouts)
{
	if (!valid(handle))
		return fail(ERROR_INVALID_HANDLE);
	*commTimeouts = timeouts[handle];
	return 1;
}

BOOL SetCommTimeouts(HANDLE handle, const COMMTIMEOUTS *commTimeouts)
{
	if (!valid(handle))
		return fail(ERROR_INVALID_HANDLE);
	timeouts[handle] = *commTimeouts;
	return 1;
}

/*
 * With ReadIntervalTimeout MAXDWORD and no total timeout, returns at once with what is there;
 * otherwise waits for the bytes asked for, up to the total timeout when there is one.
 */
BOOL ReadFile(HANDLE handle, uint8_t *buffer, DWORD count, DWORD *read_count, void *overlapped)
{
	const COMMTIMEOUTS *t;
	long long total, deadline, left;
	DWORD got = 0;

	*read_count = 0;
	if (!valid(handle))
		return fail(ERROR_INVALID_HANDLE);
	t = &timeouts[handle];
	total = (long long)t->ReadTotalTimeoutMultiplier * count + t->ReadTotalTimeoutConstant;
	deadline = comport_now_ms() + total;
	for (;;) {
		ssize_t r = read(handle, buffer + got, count - got);
		struct pollfd pfd = { (int)handle, POLLIN, 0 };

		if (r > 0)
			got += r;
		else if (r < 0 && errno != EAGAIN)
			return fail(ERROR_INVALID_HANDLE);
		if (got == count || (t->ReadIntervalTimeout == MAXDWORD && total == 0))
			break;
		left = deadline - comport_now_ms();
		if (total > 0 && left <= 0)
			break;
		poll(&pfd, 1, total > 0 ? (int)left : -1);
	}
	*read_count = got;
	return 1;
}

BOOL WriteFile(HANDLE handle, const uint8_t *buffer, DWORD count, DWORD *written, void *overlapped)
{
	DWORD sent = 0;

	*written = 0;
	if (!valid(handle))
		return fail(ERROR_INVALID_HANDLE);
	while (sent < count) {
		ssize_t r = write(handle, buffer + sent, count - sent);
		struct pollfd pfd = { (int)handle, POLLOUT, 0 };

		if (r > 0)
			sent += r;
		else if (r < 0 && errno != EAGAIN)
			return fail(ERROR_INVALID_HANDLE);
		else
			poll(&pfd, 1, 100);
	}
	*written = sent;
	return 1;
}

int GetLastError(void)
{
	return last_error;
}

/* The tty keeps its own queues. */
BOOL SetupComm(HANDLE handle, DWORD inQueue, DWORD outQueue)
{
	return valid(handle) ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL PurgeComm(HANDLE handle, DWORD flags)
{
	if (!valid(handle))
		return fail(ERROR_INVALID_HANDLE);
	if (flags & PURGE_TXCLEAR)
		tcflush(handle, TCOFLUSH);
	if (flags & PURGE_RXCLEAR)
		tcflush(handle, TCIFLUSH);
	return 1;
}
