# Sourced by start.sh and the README's test command: where Mono and the program find the
# stand-ins (the drivers, kernel32, the J2534 registry entry, notepad.exe and explorer.exe).
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export LD_LIBRARY_PATH="$stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_REGISTRY_PATH="$stubs/build/registry"
export PATH="$stubs/bin:$PATH"
