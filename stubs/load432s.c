/*
 * Stand-in for the loader library load432s.dll, outside code that can't be had: the calls that
 * RPR410Loader makes through WelteRex, as libload432s.so. It reaches the receiver through the
 * COM-port setting of comport.h and speaks a line protocol of its own with the receiver stand-in
 * (receiver.c):
 *   LOADER LINK <baud>          -> LOADER READY <baud>, and both move to <baud>
 *   LOADER PING                 -> LOADER PONG
 *   LOADER AUTH <code>          (no answer)
 *   LOADER FILE <size> <name>   -> LOADER OK
 *   LOADER DATA <n> <hex>       -> LOADER ACK <n>, or LOADER NAK <n>
 *   LOADER END                  -> LOADER DONE <bytes> <checksum>, both counted by the receiver
 *   LOADER RESET                -> LOADER RESETTING
 */
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#include "comport.h"

#define BLOCK_SIZE 256
#define TRIES 3

typedef void (*ClearCallback)(void);
typedef void (*MessageCallback)(const char *message);
typedef void (*ProgressCallback)(int value);

static ClearCallback onClear;
static MessageCallback onMessage;
static ProgressCallback onProgressInit;
static ProgressCallback onProgressUpdate;

static unsigned portNumber = 1, downloadBaud = 115200, connectionBaud = 9600;
static int fd = -1;

static void message(const char *format, ...)
{
	char text[512];
	va_list args;

	va_start(args, format);
	vsnprintf(text, sizeof text, format, args);
	va_end(args);
	if (onMessage != NULL)
		onMessage(text);
}

static void send_line(const char *format, ...)
{
	char text[2 * BLOCK_SIZE + 64];
	va_list args;
	size_t length, sent = 0;

	va_start(args, format);
	vsnprintf(text, sizeof text - 2, format, args);
	va_end(args);
	strcat(text, "\r\n");
	length = strlen(text);
	while (sent < length) {
		ssize_t r = write(fd, text + sent, length - sent);
		struct pollfd pfd = { fd, POLLOUT, 0 };

		if (r > 0)
			sent += r;
		else if (r < 0 && errno != EAGAIN)
			return;
		else
			poll(&pfd, 1, 100);
	}
}

/* Waits up to timeout ms for a line that starts with prefix; other lines are passed over. */
static int expect(const char *prefix, char *line, size_t size, int timeout)
{
	long long deadline = comport_now_ms() + timeout, left;
	size_t length = 0;
	char c;

	while ((left = deadline - comport_now_ms()) > 0) {
		struct pollfd pfd = { fd, POLLIN, 0 };

		if (poll(&pfd, 1, (int)left) <= 0 || read(fd, &c, 1) != 1)
			continue;
		if (c != '\r' && c != '\n') {
			if (length < size - 1)
				line[length++] = c;
			continue;
		}
		line[length] = '\0';
		if (length > 0 && strncmp(line, prefix, strlen(prefix)) == 0)
			return 1;
		length = 0;
	}
	return 0;
}

/* Sends the line and waits for the answer, up to TRIES times. */
static int ask(char *answer, size_t size, const char *expected, const char *line)
{
	for (int i = 0; i < TRIES; i++) {
		send_line("%s", line);
		if (expect(expected, answer, size, 1000))
			return 1;
	}
	return 0;
}

static void close_port(void)
{
	if (fd >= 0)
		close(fd);
	fd = -1;
}

int Loader4Initialize(void)
{
	return 1;
}

int Loader4WrapUp(void)
{
	close_port();
	return 1;
}

/* The marshaller frees the string that it is given. */
char *Load4DLLVersion(void)
{
	return strdup("4.3.2.0");
}

int Loader4ConfigureComms(unsigned commPort, unsigned download, unsigned connection)
{
	portNumber = commPort;
	downloadBaud = download;
	connectionBaud = connection;
	return comport_speed(download) != B0 && comport_speed(connection) != B0;
}

void Loader4SetOnClearMessage(ClearCallback callback)
{
	onClear = callback;
}

void Loader4SetOnMessage(MessageCallback callback)
{
	onMessage = callback;
}

void Loader4SetOnProgressBarInit(ProgressCallback callback)
{
	onProgressInit = callback;
}

void Loader4SetOnProgressBarUpdate(ProgressCallback callback)
{
	onProgressUpdate = callback;
}

/* Opens the port at the connection baud, reaches the receiver and moves both to the download baud. */
int Loader4EstablishLink(const char *fileName)
{
	char line[128], answer[128];

	close_port();
	fd = comport_open(portNumber);
	if (fd < 0) {
		message("Could not open COM%u.", portNumber);
		return 0;
	}
	comport_set_baud(fd, connectionBaud);
	message("Establishing the link on COM%u at %u baud.", portNumber, connectionBaud);
	snprintf(line, sizeof line, "LOADER LINK %u", downloadBaud);
	if (!ask(answer, sizeof answer, "LOADER READY", line)) {
		message("The receiver did not answer at %u baud.", connectionBaud);
		close_port();
		return 0;
	}
	comport_set_baud(fd, downloadBaud);
	if (!ask(answer, sizeof answer, "LOADER PONG", "LOADER PING")) {
		message("The receiver did not answer at %u baud.", downloadBaud);
		close_port();
		return 0;
	}
	message("Link established at %u baud.", downloadBaud);
	return 1;
}

/* Sends the file in acknowledged blocks; succeeds when the receiver counts what was sent. */
int Loader4ProgramFile(const char *fileName, const char *authorization)
{
	const char *name = strrchr(fileName, '/') != NULL ? strrchr(fileName, '/') + 1 : fileName;
	char line[2 * BLOCK_SIZE + 64], answer[128];
	unsigned char data[BLOCK_SIZE];
	unsigned long checksum = 0, size, bytes, sum;
	int blocks, ok;
	size_t n;
	FILE *file;

	if (fd < 0)
		return 0;
	file = fopen(fileName, "rb");
	if (file == NULL) {
		message("Could not read \"%s\".", fileName);
		return 0;
	}
	fseek(file, 0, SEEK_END);
	size = ftell(file);
	fseek(file, 0, SEEK_SET);
	blocks = (int)((size + BLOCK_SIZE - 1) / BLOCK_SIZE);

	if (onClear != NULL)
		onClear();
	message("Programming \"%s\", %lu bytes in %d blocks.", name, size, blocks);
	if (onProgressInit != NULL)
		onProgressInit(blocks);
	if (authorization != NULL && *authorization != '\0')
		send_line("LOADER AUTH %s", authorization);
	snprintf(line, sizeof line, "LOADER FILE %lu %s", size, name);
	ok = ask(answer, sizeof answer, "LOADER OK", line);
	for (int block = 0; ok && (n = fread(data, 1, BLOCK_SIZE, file)) > 0; block++) {
		char expected[32];
		int length = snprintf(line, sizeof line, "LOADER DATA %d ", block);

		for (size_t i = 0; i < n; i++) {
			length += sprintf(line + length, "%02X", data[i]);
			checksum = (checksum + data[i]) & 0xffffffffUL;
		}
		snprintf(expected, sizeof expected, "LOADER ACK %d", block);
		ok = ask(answer, sizeof answer, expected, line);
		if (ok) {
			message("Block %d of %d was taken.", block + 1, blocks);
			if (onProgressUpdate != NULL)
				onProgressUpdate(block + 1);
		}
	}
	fclose(file);
	if (!ok) {
		message("The receiver did not take \"%s\".", name);
		return 0;
	}
	if (!ask(answer, sizeof answer, "LOADER DONE", "LOADER END")
		|| sscanf(answer, "LOADER DONE %lu %lx", &bytes, &sum) != 2) {
		message("The receiver did not confirm \"%s\".", name);
		return 0;
	}
	if (bytes != size || sum != checksum) {
		message("The receiver took %lu bytes with checksum %08lX, not %lu with %08lX.", bytes, sum, size, checksum);
		return 0;
	}
	message("The receiver took %lu bytes, checksum %08lX.", bytes, sum);
	return 1;
}

int Loader4ResetCard(void)
{
	char answer[128];
	int ok;

	if (fd < 0)
		return 0;
	ok = ask(answer, sizeof answer, "LOADER RESETTING", "LOADER RESET");
	message(ok ? "The receiver is resetting." : "The receiver did not answer the reset.");
	close_port();
	return ok;
}
