# Builds the overlay, its stand-ins and tests on Debian with Mono, and runs the tests (`make test`).
APP := src/bin/Debug/net48
TESTS := tests/Overlay.Tests/bin/Debug/net48
PACKAGES := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')

.PHONY: build test
build:
	gcc -shared -fPIC -O2 -o stubs/win32/libwin32standin.so stubs/win32/win32.c -lX11 -lXRes -lXfixes -lpthread
	dotnet build tests/Overlay.Tests/Overlay.Tests.csproj
	mcs -nologo -out:$(APP)/telemetry-sidecar.exe stubs/telemetry/Sidecar.cs
	$(MAKE) -C stubs/game

test: build
	mono $(PACKAGES)/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe $(TESTS)/Overlay.Tests.dll -parallel none -noshadow
