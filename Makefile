# Builds the programs, the install-list library and the tests into out/ (make), and runs the
# tests there under Mono on a virtual display (make test).
OUT := out

all:
	dotnet build tests/Tests.csproj -nologo -v minimal

test: all
	cd $(OUT) && MONO_IOMAP=all xvfb-run -a mono xunit.console.exe Tests.dll -noshadow -parallel none

.PHONY: all test
