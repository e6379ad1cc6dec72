#!/usr/bin/env bash
# Start Lanvaria (na ./build.sh) onder Mono, met de stand-ins uit out/stubs en pwsh op PATH.
# Alle argumenten gaan door naar het programma, bijvoorbeeld: ./run.sh -Path DIR -Clean
here="$(cd "$(dirname "$0")" && pwd)"
export PATH="$HOME/.dotnet/tools:$PATH" MONO_PATH="$here/out/stubs" LD_LIBRARY_PATH="$here/out/stubs"
if [ -n "${DISPLAY:-}" ]; then exec mono "$here/out/app/Lanvaria.exe" "$@"; fi
exec xvfb-run -a mono "$here/out/app/Lanvaria.exe" "$@"
