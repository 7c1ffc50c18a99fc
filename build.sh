#!/usr/bin/env bash
# Builds everything and runs the tests on a Debian machine with the .NET SDK:
# installs what is missing, builds stubs/, builds the solution, runs the tests under Mono,
# and ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete libmsi-dev libgsf-1-dev libgcab-dev gcab msitools wixl pkg-config make gcc)
missing=()
for package in "${packages[@]}"; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""
  [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}" >/dev/null
fi

for makefile in stubs/*/Makefile; do
  make -s -C "$(dirname "$makefile")"
done

dotnet build MsiEditor.sln -c Release -nologo -v quiet

nuget=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$nuget/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests=tests/Tordadex.MsiEditor.Tests/bin/Release/net48
status=0
log=$(mktemp)
mono "$runner" "$tests/Tordadex.MsiEditor.Tests.dll" -noshadow -nologo 2>&1 | tee "$log" || status=$?

# The runner's totals ("Total: 6, Errors: 0, Failed: 0, Skipped: 0"), as one plain line.
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$log" |
  awk '{ total += $1; errors += $2; failed += $3; skipped += $4 }
    END { printf "%d passed, %d failed, %d skipped\n", total - failed - skipped, failed + errors, skipped }'
rm -f "$log"
exit $status
