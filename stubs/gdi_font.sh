#!/bin/sh
# Builds the GDI stand-in (gdi_font.c) into stubs/out/ and writes stubs/out/mono-config, a copy of
# Mono's /etc/mono/config whose gdi32.dll entry points at it. Use it with MONO_CONFIG=stubs/out/mono-config.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/out"
gcc -shared -fPIC -O2 -o "$here/out/libgdi_font.so" "$here/gdi_font.c" -l:libfontconfig.so.1
sed "s|<dllmap dll=\"gdi32.dll\" target=\"[^\"]*\"|<dllmap dll=\"gdi32.dll\" target=\"$here/out/libgdi_font.so\"|" \
    /etc/mono/config > "$here/out/mono-config"
grep -q "libgdi_font.so" "$here/out/mono-config"
