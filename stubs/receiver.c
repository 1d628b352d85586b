/*
 * Stand-in for a device: a GPS receiver on a serial port, for trying the programs without one.
 * It opens a pseudo-terminal, links it as COMn into the folder that SERIAL_PORT_DIR names (see
 * comport.h), and answers what the programs send until it is stopped. It answers only while the
 * tty runs at its own baud rate. It writes one line to standard output for each command that it
 * takes and what it did.
 *
 *   receiver [-n serial] [-m model] [-e engine] [-w firmware] [-f file=version]... [-o]
 *            [-a appbase] port baud
 *
 * -e names the engine that $PSLIQ,EID reports (OEMV3, OEMV1, OEM6, OEMSTAR); -o plays a unit from
 * before version 4.90, which answers no $PSLIQ; each -f adds a file with its version to the
 * version log. -a sets the address, in hex, at which its flash image starts (0x120000).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#include "comport.h"

#define MAX_FILES 16
#define MAX_LINE 4096
#define IMAGE_SIZE 0x200000

static const char *serial = "RX1234567", *model = "PHOENIX", *engine = "OEMV3", *firmware = "4.90";
static const char *fileNames[MAX_FILES], *fileVersions[MAX_FILES];
static int fileCount, old, engineMode;
static int portNumber, startBaud, baud;
static int master = -1;
static volatile sig_atomic_t stopping;

/* The flash image that TortaDex downloads into. */
static unsigned char image[IMAGE_SIZE];
static unsigned long appBase = 0x120000, extendedAddress;
static long imageEnd;
static int imageStarted;

/* The file that the loader is sending. */
static struct {
	char name[256];
	unsigned char *data;
	unsigned long size, count, checksum;
	int next;
} upload;

static void say(const char *format, ...)
{
	va_list args;

	va_start(args, format);
	vprintf(format, args);
	va_end(args);
	putchar('\n');
	fflush(stdout);
}

static void answer(const char *format, ...)
{
	char text[MAX_LINE];
	va_list args;
	int length;

	va_start(args, format);
	length = vsnprintf(text, sizeof text - 2, format, args);
	va_end(args);
	if (length > (int)sizeof text - 3)
		length = sizeof text - 3;
	memcpy(text + length, "\r\n", 2);
	if (write(master, text, length + 2) < 0)
		say("could not answer: %s", text);
}

static unsigned long crc32(const char *text)
{
	unsigned long crc = 0;

	for (; *text != '\0'; text++) {
		crc ^= (unsigned char)*text;
		for (int bit = 0; bit < 8; bit++)
			crc = (crc >> 1) ^ ((crc & 1) ? 0xEDB88320UL : 0);
	}
	return crc;
}

/* The version log: the GPSCARD component, then one component for each further file. */
static void answer_versions(void)
{
	char text[MAX_LINE];
	const char *cardModel = model, *cardVersion = firmware;
	int length, components = 1 + (engineMode ? 0 : old + fileCount);

	if (engineMode) {
		cardModel = engine;
		for (int i = 0; i < fileCount; i++)
			if (strcmp(fileNames[i], engine) == 0)
				cardVersion = fileVersions[i];
	}
	length = snprintf(text, sizeof text,
		"#VERSIONA,COM%d,0,55.0,FINESTEERING,1337,404800.000,00000000,3681,2310;%d,"
		"GPSCARD,\"%s\",\"%s\",\"1\",\"%s\",\"2.10\",\"2006/Jan/12\",\"11:20:00\"",
		portNumber, components, cardModel, serial, cardVersion);
	if (!engineMode && old)
		length += snprintf(text + length, sizeof text - length,
			",RAVEN,\"RAVEN410\",\"410\",\"1\",\"%s\",\"\",\"\",\"\"", firmware);
	for (int i = 0; !engineMode && i < fileCount; i++)
		length += snprintf(text + length, sizeof text - length,
			",USERAPP,\"%s\",\"\",\"1\",\"%s\",\"\",\"\",\"\"", fileNames[i], fileVersions[i]);
	answer("%s*%08lX", text, crc32(text + 1));
	say("sent the version log");
}

/* $PSLIR,<id>,<model>,<firmware>,<bootloader>,1,<serial>[,<engine>]*<checksum> */
static void answer_identity(const char *id)
{
	char text[256];
	unsigned char checksum = 0;

	snprintf(text, sizeof text, "PSLIR,%s,%s,%s,2.10,1,%s%s%s", id, model, firmware, serial,
		strcmp(id, "EID") == 0 ? "," : "", strcmp(id, "EID") == 0 ? engine : "");
	for (const char *p = text; *p != '\0'; p++)
		checksum ^= (unsigned char)*p;
	answer("$%s*%02X", text, checksum);
	say("sent $PSLIR,%s", id);
}

static int hex_digit(int c)
{
	return isdigit(c) ? c - '0' : toupper(c) - 'A' + 10;
}

/*
 * A record of TortaDex's download: Intel HEX after ':', or after '#' THexUtils' 3/8 line
 * encoding, two characters for three hex digits; digits past the record's length are padding.
 */
static void hex_record(const char *line)
{
	unsigned char record[MAX_LINE * 3 / 4];
	int digits[MAX_LINE * 3 / 2], count = 0, length, sum = 0;

	if (line[0] == '#') {
		for (const char *p = line + 1; *p != '\0'; p += p[1] != '\0' ? 2 : 1) {
			int a = p[0] - '0', b = p[1] != '\0' ? p[1] - '0' : 0;

			digits[count++] = a & 0x0f;
			digits[count++] = b & 0x0f;
			digits[count++] = ((a >> 4) & 0x03) + ((b >> 2) & 0x0c);
		}
	} else {
		for (const char *p = line + 1; isxdigit((unsigned char)*p); p++)
			digits[count++] = hex_digit(*p);
	}
	for (int i = 0; i < count / 2; i++)
		record[i] = (unsigned char)(digits[2 * i] * 16 + digits[2 * i + 1]);
	length = count >= 2 ? record[0] : 0;
	for (int i = 0; i < length + 5 && i < count / 2; i++)
		sum += record[i];
	if (count / 2 < length + 5 || (sum & 0xff) != 0) {
		answer("[Error] bad record");
		say("refused a bad record: %s", line);
		return;
	}
	if (!imageStarted && record[3] != 1) {
		memset(image, 0xff, sizeof image);
		imageEnd = 0;
		extendedAddress = 0;
		imageStarted = 1;
	}
	if (record[3] == 0) {
		unsigned long address = ((extendedAddress << 16) + (record[1] << 8 | record[2])) & 0x1fffffff;

		if (address >= appBase && address - appBase + length <= IMAGE_SIZE) {
			memcpy(image + (address - appBase), record + 4, length);
			if ((long)(address - appBase + length) > imageEnd)
				imageEnd = address - appBase + length;
		}
	} else if (record[3] == 4) {
		extendedAddress = record[4] << 8 | record[5];
		say("flash segment %04lX", extendedAddress);
	}
	if (record[3] == 1) {
		answer("Programming Ok");
		imageStarted = 0;
		say("took the image: %ld bytes from %06lX", imageEnd, appBase);
	} else {
		answer("[Ok]");
	}
}

/* The ones'-complement sum of the image from byte 0x14, in 32-bit little-endian words. */
static unsigned long image_checksum(void)
{
	uint32_t checksum = 0xAAAAAAAA;

	for (long index = 0x14; index < imageEnd;) {
		uint32_t value = image[index++];

		if (index - 1 < imageEnd - 3) {
			value |= image[index++] << 8;
			value |= image[index++] << 16;
			value |= (uint32_t)image[index++] << 24;
		}
		if (value > 0xffffffffu - checksum)
			checksum++;
		checksum += value;
	}
	return ~checksum;
}

/* The loader's side of the protocol that stubs/load432s.c describes. */
static void loader_command(const char *command)
{
	if (strncmp(command, "LINK ", 5) == 0 && comport_speed(atoi(command + 5)) != B0) {
		answer("LOADER READY %d", atoi(command + 5));
		baud = atoi(command + 5);
		say("loader link, now at %d baud", baud);
	} else if (strcmp(command, "PING") == 0) {
		answer("LOADER PONG");
	} else if (strncmp(command, "AUTH ", 5) == 0) {
		say("loader authorization code: %s", command + 5);
	} else if (strncmp(command, "FILE ", 5) == 0) {
		int offset = 0;

		free(upload.data);
		memset(&upload, 0, sizeof upload);
		if (sscanf(command + 5, "%lu %n", &upload.size, &offset) == 1 && offset > 0) {
			snprintf(upload.name, sizeof upload.name, "%s", command + 5 + offset);
			upload.data = malloc(upload.size + 1);
			answer("LOADER OK");
			say("loader file \"%s\", %lu bytes", upload.name, upload.size);
		}
	} else if (strncmp(command, "DATA ", 5) == 0 && upload.data != NULL) {
		int block = atoi(command + 5);
		const char *hex = strchr(command + 5, ' ');
		size_t digits = hex != NULL ? strlen(++hex) : 0;

		if (block == upload.next - 1) {
			answer("LOADER ACK %d", block);
		} else if (block != upload.next || digits % 2 != 0 || upload.count + digits / 2 > upload.size) {
			answer("LOADER NAK %d", block);
		} else {
			for (size_t i = 0; i < digits; i += 2) {
				unsigned char byte = (unsigned char)(hex_digit(hex[i]) * 16 + hex_digit(hex[i + 1]));

				upload.data[upload.count++] = byte;
				upload.checksum = (upload.checksum + byte) & 0xffffffffUL;
			}
			upload.next++;
			answer("LOADER ACK %d", block);
		}
	} else if (strcmp(command, "END") == 0 && upload.data != NULL) {
		char path[4096];
		FILE *file;

		answer("LOADER DONE %lu %08lX", upload.count, upload.checksum);
		comport_path(portNumber, path, sizeof path);
		snprintf(path + strlen(path), sizeof path - strlen(path), ".%s", upload.name);
		file = fopen(path, "wb");
		if (file != NULL) {
			fwrite(upload.data, 1, upload.count, file);
			fclose(file);
		}
		say("loader took \"%s\": %lu bytes, checksum %08lX, kept in %s", upload.name, upload.count,
			upload.checksum, path);
	} else if (strcmp(command, "RESET") == 0) {
		answer("LOADER RESETTING");
		baud = startBaud;
		say("loader reset, back at %d baud", baud);
	} else {
		say("loader command not taken: %s", command);
	}
}

static void command(const char *line)
{
	struct termios tio;
	int ttyBaud = tcgetattr(master, &tio) == 0 ? comport_baud(cfgetospeed(&tio)) : 0;

	if (ttyBaud != baud) {
		say("dropped at %d baud: %s", ttyBaud, line);
	} else if (strcasecmp(line, "log versiona") == 0) {
		answer_versions();
	} else if (!old && !engineMode && strcasecmp(line, "$PSLIQ,RID") == 0) {
		answer_identity("RID");
	} else if (!old && !engineMode && strcasecmp(line, "$PSLIQ,EID") == 0) {
		answer_identity("EID");
	} else if (!old && !engineMode && strcasecmp(line, "$PSLIS,NOVPASSTHRU3") == 0) {
		answer("Baud rates changed to 9600.");
		baud = 9600;
		engineMode = 1;
		say("pass-through to the %s engine, now at 9600 baud", engine);
	} else if (strncasecmp(line, "auth add ", 9) == 0) {
		say("authorization code: %s", line + 9);
	} else if (strncasecmp(line, "auth ", 5) == 0) {
		say("authorization code: %s", line + 5);
	} else if (strncasecmp(line, "$PSLIS,RKC,GPS,", 15) == 0) {
		say("authorization code: %s", line + 15);
	} else if (line[0] == ':' || line[0] == '#') {
		hex_record(line);
	} else if (strcmp(line, "<AppChecksum>") == 0) {
		unsigned long checksum = image_checksum();

		answer("AppChecksum %08lX", checksum);
		say("sent the image checksum %08lX", checksum);
	} else if (strncmp(line, "LOADER ", 7) == 0) {
		loader_command(line + 7);
	} else {
		say("took%s: %s", (tio.c_cflag & CSTOPB) ? " with 2 stop bits" : "", line);
	}
}

static void stop(int signal)
{
	stopping = 1;
}

int main(int argc, char **argv)
{
	char path[4096], line[MAX_LINE], buffer[1024];
	size_t length = 0;
	struct termios tio;
	int option, slave;

	while ((option = getopt(argc, argv, "n:m:e:w:f:oa:")) != -1) {
		switch (option) {
		case 'n': serial = optarg; break;
		case 'm': model = optarg; break;
		case 'e': engine = optarg; break;
		case 'w': firmware = optarg; break;
		case 'o': old = 1; break;
		case 'a': appBase = strtoul(optarg, NULL, 16); break;
		case 'f':
			if (fileCount < MAX_FILES && strchr(optarg, '=') != NULL) {
				*strchr(optarg, '=') = '\0';
				fileNames[fileCount] = optarg;
				fileVersions[fileCount++] = optarg + strlen(optarg) + 1;
				break;
			}
			/* fall through */
		default:
			fprintf(stderr, "usage: %s [-n serial] [-m model] [-e engine] [-w firmware] "
				"[-f file=version]... [-o] [-a appbase] port baud\n", argv[0]);
			return 2;
		}
	}
	if (argc - optind != 2 || getenv("SERIAL_PORT_DIR") == NULL) {
		fprintf(stderr, "usage: SERIAL_PORT_DIR=folder %s [options] port baud\n", argv[0]);
		return 2;
	}
	portNumber = atoi(argv[optind]);
	startBaud = baud = atoi(argv[optind + 1]);
	if (portNumber < 1 || comport_speed(baud) == B0) {
		fprintf(stderr, "%s: a port number and a standard baud rate, please\n", argv[0]);
		return 2;
	}

	master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
		perror("posix_openpt");
		return 1;
	}
	/* Holding the slave open keeps its settings between the programs' opens. */
	slave = open(ptsname(master), O_RDWR | O_NOCTTY);
	tcgetattr(slave, &tio);
	cfmakeraw(&tio);
	tcsetattr(slave, TCSANOW, &tio);
	comport_set_baud(slave, baud);
	fcntl(master, F_SETFL, O_NONBLOCK);

	comport_path(portNumber, path, sizeof path);
	unlink(path);
	if (symlink(ptsname(master), path) != 0) {
		perror(path);
		return 1;
	}
	signal(SIGINT, stop);
	signal(SIGTERM, stop);
	say("receiver %s on COM%d at %d baud", serial, portNumber, baud);

	while (!stopping) {
		struct pollfd pfd = { master, POLLIN, 0 };
		ssize_t count;

		if (poll(&pfd, 1, 200) <= 0 || (count = read(master, buffer, sizeof buffer)) <= 0)
			continue;
		for (ssize_t i = 0; i < count; i++) {
			if (buffer[i] != '\r' && buffer[i] != '\n') {
				if (length < sizeof line - 1)
					line[length++] = buffer[i];
			} else if (length > 0) {
				line[length] = '\0';
				length = 0;
				command(line);
			}
		}
	}
	unlink(path);
	say("receiver stopped");
	return 0;
}
