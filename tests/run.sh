#!/bin/sh
# Builds the probe and its tests and runs every test under Mono, with the GDI stand-in mapped
# (stubs/gdi_font.sh) and a virtual X display for the form. Exits non-zero when a test fails.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
sh "$root/stubs/gdi_font.sh"
dotnet build "$root/tests/CyriRo.Tests.csproj" -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd "$root/tests/bin/Debug/net48"
MONO_CONFIG="$root/stubs/out/mono-config" xvfb-run -a \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" CyriRo.Tests.dll "$@"
