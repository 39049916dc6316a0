#!/usr/bin/env bash
# Installs what a new Debian machine lacks, builds everything, runs every test suite and ends with
# a line "N passed, N failed". Exits non-zero when the build or any test fails.
set -uo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null 2>&1 || need+=(mono-complete)
command -v xvfb-run >/dev/null 2>&1 || need+=(xvfb xauth)
dpkg -s libgdiplus >/dev/null 2>&1 || need+=(libgdiplus)
if [ ${#need[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" -ne 0 ] && sudo=sudo
  $sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi

dotnet build LockBox.sln -c Release -nologo -v q || exit 1

passed=0
failed=0

# The installer suite (net48) runs under Mono with HOME in a temp folder, so the registry writes
# (Mono keeps them under $HOME/.mono) and the installed files stay out of the real profile.
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
root=$PWD
home=$(mktemp -d)
out=$(cd "$home" && HOME="$home" mono "$runner" "$root/tests/LockBox.Installer.Tests/bin/Release/net48/LockBox.Installer.Tests.dll" -noshadow 2>&1)
echo "$out"
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' <<<"$out" | tail -1)
if [ -n "$summary" ]; then
  read -r total errors fails < <(sed 's/[^0-9]\+/ /g' <<<"$summary")
  passed=$((passed + total - fails))
  failed=$((failed + fails + errors))
else
  failed=$((failed + 1))
fi
rm -rf "$home"

# The CLI suite (net10.0).
out=$(dotnet test tests/LockBox.Cli.Tests -c Release --no-build -nologo 2>&1)
echo "$out"
summary=$(grep -o 'Failed: *[0-9]*, Passed: *[0-9]*' <<<"$out" | tail -1)
if [ -n "$summary" ]; then
  read -r fails passes < <(sed 's/[^0-9]\+/ /g' <<<"$summary")
  passed=$((passed + passes))
  failed=$((failed + fails))
else
  failed=$((failed + 1))
fi

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
