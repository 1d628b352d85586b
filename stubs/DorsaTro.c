/*
 * Stand-in for what Windows gives DorsaTro.exe and Mono doesn't: a process named DorsaTro.
 * TortaDex finds the window that it tells what it detected by that name
 * (Process.GetProcessesByName), and Mono names a process after its executable file, which for
 * "mono DorsaTro.exe" is mono-sgen. Built as out/DorsaTro, this launcher runs DorsaTro.exe from its
 * own folder in the Mono runtime that it embeds.
 */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char **argv)
{
	char self[PATH_MAX] = { 0 }, assembly[PATH_MAX + 16];
	const char *folder;
	MonoDomain *domain;
	MonoAssembly *program;
	int result;

	if (readlink("/proc/self/exe", self, sizeof self - 1) < 0) {
		perror("/proc/self/exe");
		return 1;
	}
	folder = dirname(self);
	snprintf(assembly, sizeof assembly, "%s/DorsaTro.exe", folder);

	mono_config_parse(NULL);
	domain = mono_jit_init(assembly);
	mono_domain_set_config(domain, folder, "DorsaTro.exe.config");
	program = mono_domain_assembly_open(domain, assembly);
	if (program == NULL) {
		fprintf(stderr, "%s: could not load %s\n", argv[0], assembly);
		return 1;
	}
	argv[0] = assembly;
	result = mono_jit_exec(domain, program, argc, argv);
	mono_jit_cleanup(domain);
	return result;
}
