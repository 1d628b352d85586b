# Builds the programs, the install-list library, the stand-ins of stubs/ and the tests into out/
# (make), and runs the tests there under Mono on a virtual display (make test).
OUT := out
CFLAGS := -O2 -Wall -Wextra -Wno-unused-parameter
STUBS := $(OUT)/libkernel32.so $(OUT)/libload432s.so $(OUT)/libuser32.so $(OUT)/libWinMM.so $(OUT)/receiver \
	$(OUT)/DorsaTro

all: $(STUBS)
	dotnet build tests/Tests.csproj -nologo -v minimal

$(OUT)/lib%.so: stubs/%.c stubs/comport.c stubs/comport.h
	@mkdir -p $(OUT)
	gcc $(CFLAGS) -shared -fPIC -o $@ $< stubs/comport.c

$(OUT)/libuser32.so: stubs/user32.c
	@mkdir -p $(OUT)
	gcc $(CFLAGS) -shared -fPIC -o $@ $< -lX11

$(OUT)/libWinMM.so: stubs/WinMM.c
	@mkdir -p $(OUT)
	gcc $(CFLAGS) -shared -fPIC -o $@ $<

$(OUT)/receiver: stubs/receiver.c stubs/comport.c stubs/comport.h
	@mkdir -p $(OUT)
	gcc $(CFLAGS) -o $@ $< stubs/comport.c

$(OUT)/DorsaTro: stubs/DorsaTro.c
	@mkdir -p $(OUT)
	gcc $(CFLAGS) -o $@ $< $$(pkg-config --cflags --libs mono-2)

test: all
	cd $(OUT) && MONO_IOMAP=all xvfb-run -a mono xunit.console.exe Tests.dll -noshadow -parallel none

.PHONY: all test
