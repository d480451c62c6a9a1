#!/usr/bin/env bash
# Builds LanraTec and the stand-ins, starts the VIN decoder stand-in on 127.0.0.1 (VIN_DECODER_URL
# points the program at it), and runs the program under Mono from stubs/windows, the folder that
# stands for the Windows folder with the RP1210 ini files (SpecialFolder.Windows is "" under Mono).
# TRUCK_FILE picks the truck: stubs/truck.txt when unset; stubs/pickup.txt is a pickup.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/build.sh"
dotnet build "$here/../src/LanraTec.csproj" -c Release -nologo -v quiet
. "$here/env.sh"
port=$(mktemp)
python3 "$here/vpic.py" > "$port" &
vpic=$!
trap 'kill $vpic 2>/dev/null; rm -f "$port"' EXIT
for _ in $(seq 50); do [ -s "$port" ] && break; sleep 0.1; done
export VIN_DECODER_URL="http://127.0.0.1:$(head -n 1 "$port")"
cd "$here/windows"
# The plain path that Program.ExePath gives, so the wait below also finds the restarted program.
exe="$(cd "$here/../src/bin/Release/net48" && pwd)/LanraTec.exe"
mono "$exe"
# An installed update restarts the program itself; the decoder stays up while it runs.
while pgrep -f "$exe" > /dev/null; do sleep 2; done
