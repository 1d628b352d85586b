/*
 * Stand-in for Windows' WinMM.dll PlaySound, with which DorsaTro sounds the end of a run: it plays
 * nothing and writes the sound's name to standard error.
 */
#include <stdint.h>
#include <stdio.h>

int32_t PlaySound(const char *name, void *module, uint32_t flags)
{
	fprintf(stderr, "PlaySound: %s\n", name != NULL ? name : "");
	return 1;
}
