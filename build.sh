#!/usr/bin/env bash
# Installeert wat ontbreekt, bouwt Lanvaria en de stand-ins naar out/ en draait met 'test' de tests.
set -euo pipefail
cd "$(dirname "$0")"

need=()
for pkg in mono-complete xvfb xauth gcc; do
    dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi
export PATH="$HOME/.dotnet/tools:$PATH"
command -v pwsh >/dev/null || dotnet tool install --global PowerShell --version 7.6.10

dotnet build src -c Release -o out/app -nologo -v q
dotnet build stubs/System.Management.Automation -c Release -o out/stubs -nologo -v q
dotnet build stubs/SpeedServer -c Release -o out/stubs -nologo -v q
gcc -shared -fPIC -O2 -Wall -o out/stubs/libuser32.dll.so stubs/user32.c

if [ "${1:-}" = test ]; then
    dotnet build tests -c Release -o out/tests -nologo -v q
    runner=$(find "$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)
    export MONO_PATH="$PWD/out/stubs" LD_LIBRARY_PATH="$PWD/out/stubs"
    rc=0
    xvfb-run -a mono "$runner" out/tests/Lanvaria.Tests.dll -noshadow -parallel none | tee out/tests.log || rc=$?
    # Slotregel in de vorm 'N passed, N failed'
    awk '/Total: /{gsub(",","");for(i=1;i<=NF;i++){if($i=="Total:")t=$(i+1);if($i=="Failed:")f=$(i+1)}} END{print t-f " passed, " f " failed"}' out/tests.log
    exit $rc
fi
