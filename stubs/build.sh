#!/usr/bin/env bash
# Builds the stand-ins into stubs/build (untracked): libkernel32.so, the RP1210 driver
# NULN2R32.dll, the J2534 driver gt101j2534.so, and the J2534 driver's registry entry in the
# file form Mono reads (stubs/build/registry, for MONO_REGISTRY_PATH).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/build"
mkdir -p "$out"
cc=(${CC:-gcc} -shared -fPIC -O2 -Wall -std=gnu99)
"${cc[@]}" -o "$out/libkernel32.so" "$here/kernel32.c" -ldl '-Wl,-rpath,$ORIGIN'
"${cc[@]}" -DDEFAULT_TRUCK="\"$here/truck.txt\"" -o "$out/NULN2R32.dll" "$here/rp1210.c" "$here/truck.c"
"${cc[@]}" -DDEFAULT_TRUCK="\"$here/truck.txt\"" -o "$out/gt101j2534.so" "$here/j2534.c" "$here/truck.c"

key="$out/registry/LocalMachine/software/passthrusupport.04.04/godiag gt101"
mkdir -p "$key"
lib="$out/gt101j2534.so"
lib="${lib//&/&amp;}"
cat > "$key/values.xml" <<XML
<values>
<value name="Name" type="string">GODIAG GT101 J2534</value>
<value name="Vendor" type="string">GODIAG</value>
<value name="FunctionLibrary" type="string">${lib//</&lt;}</value>
<value name="ISO15765" type="int">1</value>
</values>
XML
