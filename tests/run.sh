#!/bin/sh
# Builds the probe and its tests and runs every test under Mono, with the GDI stand-in mapped
# (stubs/gdi_font.sh), a virtual X display for the form, and a network namespace of its own with
# only loopback up, so no test reaches past this machine. Exits non-zero when a test fails.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
sh "$root/stubs/gdi_font.sh"
dotnet build "$root/tests/CyriRo.Tests.csproj" -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd "$root/tests/bin/Debug/net48"
MONO_CONFIG="$root/stubs/out/mono-config" unshare -n sh -c 'ip link set lo up && exec xvfb-run -a "$@"' sh \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" CyriRo.Tests.dll "$@"
