# make: builds the Windows stand-in (stubs/lib), MantraKey and its tests.
# make test: builds, then runs the tests under Xvfb.  make run: starts MantraKey under Xvfb with trayer.
LIB = stubs/lib
export LD_LIBRARY_PATH := $(CURDIR)/$(LIB)

all: $(LIB)/libuser32.so $(LIB)/libkernel32.so
	dotnet build tests/MantraKey.Tests

$(LIB)/lib%.so: stubs/winhost.c
	mkdir -p $(LIB)
	gcc -shared -fPIC -O2 -o $@ $< -lpthread

test: all
	XDG_CONFIG_HOME=$$(mktemp -d) xvfb-run -a dotnet test tests/MantraKey.Tests --no-build

run: all
	xvfb-run -n 99 -s "-ac -screen 0 1280x800x24" sh -c \
	  'trayer --edge bottom --align right --widthtype request --height 24 & sleep 1; mono src/MantraKey/bin/Debug/net48/MantraKey.exe'

.PHONY: all test run
