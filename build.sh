#!/usr/bin/env bash
# Publishes both programs and the stand-ins into out/package, the game root of design.md.
# "./build.sh test" then publishes the tests and runs them under Wine and Xvfb; a failed test fails it.
set -euo pipefail
cd "$(dirname "$0")"
pkg=out/package
publish() { dotnet publish "$1" -c Release -o "$2" -nologo -v quiet -clp:ErrorsOnly -p:PublishDir="$2/"; }
publish NordaRix/Play.csproj "$pkg/WeltaRio/portable-helper"
publish WeltaRio/WeltaRioHelper.csproj "$pkg/WeltaRio/portable-helper"
publish stubs/GodsWar/GodsWar.csproj "$pkg"
publish stubs/VoiceServer/VoiceServer.csproj "$pkg"
publish stubs/mumble/mumble.csproj "$pkg/WeltaRio/client"
cp -r stubs/Localization "$pkg/"
mkdir -p "$pkg/WeltaRio/FirstRun" && cp WeltaRio/FirstRun/* "$pkg/WeltaRio/FirstRun/"
# Wine shows the root of Z: as a reparse point, which the programs refuse, so the prefix maps O: onto out/.
export WINEPREFIX="$PWD/out/wine" WINEDEBUG=-all
[ -d "$WINEPREFIX/drive_c/windows" ] || wineboot -i >/dev/null 2>&1
ln -sfn "$PWD/out" "$WINEPREFIX/dosdevices/o:"
[ "${1:-}" = test ] || exit 0
publish tests/Tests.csproj out/tests
wineserver -k || true
# After a failed test the runtime under Wine has been seen to hang; the bound turns that into a failure.
timeout 900 xvfb-run -a wine 'O:\tests\Tests.exe' "${@:2}"
