# Builds ProctorReady, the stand-ins in stubs/ and the tests: `make`. `make test` also runs the
# tests, under Mono and Xvfb with the stand-ins, as stubs/run starts the program.
SHELL := /bin/bash
BIN := stubs/bin
XUNIT := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
LIBS := $(BIN)/libuser32.so $(BIN)/libdxva2.so $(BIN)/libole32.so $(BIN)/libmfplat.so $(BIN)/libmf.so $(BIN)/libntdll.so
GAC_MANAGEMENT := /usr/lib/mono/gac/System.Management/4.0.0.0__b03f5f7f11d50a3a/System.Management.dll

build: $(LIBS) $(BIN)/System.Management.dll $(BIN)/whoami
	dotnet build tests/ProctorReady.Tests.csproj

test: build
	export HOME=$$(mktemp -d) && export STUBS_MACHINE=$$HOME/machine && . stubs/env.sh && \
	xvfb-run -a mono $(XUNIT) tests/bin/Debug/net48/ProctorReady.Tests.dll

$(BIN)/libuser32.so $(BIN)/libdxva2.so: stubs/display.c stubs/audio.c
$(BIN)/libole32.so: stubs/audio.c
$(BIN)/libmfplat.so $(BIN)/libmf.so: stubs/mediafoundation.c
$(BIN)/libntdll.so: stubs/wnf.c
$(LIBS): stubs/machine.c stubs/machine.h
	mkdir -p $(BIN)
	gcc -shared -fPIC -O2 -Wall -o $@ $(filter %.c,$^)

# Delay-signed with the public key of Mono's own System.Management, so Mono loads it in its place.
$(BIN)/System.Management.dll: stubs/System.Management.cs
	mkdir -p $(BIN)
	sn -q -e $(GAC_MANAGEMENT) $(BIN)/key.pub
	mcs -nologo -target:library -keyfile:$(BIN)/key.pub -delaysign+ -out:$@ $<

$(BIN)/whoami: stubs/whoami
	mkdir -p $(BIN)
	install -m 755 $< $@

.PHONY: build test
