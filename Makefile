# make test: builds everything and runs the tests against a throwaway registry (HKCU under a temp
# HOME, HKLM under a temp MONO_REGISTRY_PATH) in a virtual X display.
# make start: builds and starts the program under Mono, under Xvfb when no X display is set.
STUBS = stubs/libshell32.so stubs/libuser32.so
EXE = src/bin/Debug/net48/ContextMenuManager.exe
RUN = LD_LIBRARY_PATH=$(CURDIR)/stubs

stubs/lib%.so: stubs/windows_entry_points.c
	gcc -shared -fPIC -o $@ $<

test: $(STUBS)
	dotnet build tests/ContextMenuManager.Tests
	DOTNET_CLI_HOME=$$HOME HOME=$$(mktemp -d) MONO_REGISTRY_PATH=$$(mktemp -d) $(RUN) \
		xvfb-run -a dotnet test --no-build tests/ContextMenuManager.Tests

start: $(STUBS)
	dotnet build src
	$(RUN) $$([ -n "$$DISPLAY" ] || echo xvfb-run -a) mono $(EXE)

.PHONY: test start
