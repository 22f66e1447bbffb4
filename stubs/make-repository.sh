#!/bin/sh
# Stand-in data for the vendor's update server: lays out a sample repository of placeholder files
# under the folder given (default ./repo) for UpdateServer.exe to serve.
#   repository/10.99.0/         a current agent: its package ZIP and the per-file .bin files
#   repository/DotNetRuntimes/  the private .NET 8.0.8 runtime: x64.zip and the per-file .bin files,
#                               and ucrt/X64: the UCRT forwarders for Windows before 10
#   repository/9.5.0/           an older agent (before 10.2.0), file by file
set -e
root=${1:-repo}
cpu=X64
main="EvroRiaService.exe EvroRiaService.dll EvroRiaDriver.sys EvroRiaDriver.inf BrokerAgent.exe EvroRiaTray.exe
      EvroRiaConsent.exe EvroRiaElevationui.exe EvroRiaBits.dll EvroRiaRemediator.exe HealthService.exe"
ucrt="ucrtbase.dll api-ms-win-crt-runtime-l1-1-0.dll api-ms-win-crt-heap-l1-1-0.dll api-ms-win-crt-string-l1-1-0.dll"
shared="Newtonsoft.Json.dll System.Data.SQLite.dll SQLite.Interop.dll"
core="coreclr.dll hostpolicy.dll System.Private.CoreLib.dll System.Runtime.dll"
desktop="PresentationFramework.dll System.Windows.Forms.dll WindowsBase.dll"
stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT

# Each file on the server is the file itself, named with "_" for "." and ".bin" added.
bin() { echo "$1" | tr . _ | sed 's/$/.bin/'; }

current="$root/repository/10.99.0"
mkdir -p "$current/$cpu" "$stage/package" "$root/repository/DotNetRuntimes/ucrt/$cpu"
for f in $main $shared $ucrt; do
    echo "placeholder $f 10.99.0" > "$current/$cpu/$(bin "$f")"
    [ "$f" = HealthService.exe ] || cp "$current/$cpu/$(bin "$f")" "$stage/package/$f"
done
(cd "$stage/package" && python3 -m zipfile -c "$stage/package.zip" *)
mv "$stage/package.zip" "$current/evroria_${cpu}_10.99.0.zip"
# The same bytes in the ucrt folder, so that the version's SHA also checks them.
for f in $ucrt; do
    cp "$current/$cpu/$(bin "$f")" "$root/repository/DotNetRuntimes/ucrt/$cpu/"
done

runtime="$root/repository/DotNetRuntimes/8.0.8"
lower=$(echo "$cpu" | tr A-Z a-z)
mkdir -p "$runtime/$cpu/Microsoft.NETCore.App" "$runtime/$cpu/Microsoft.WindowsDesktop.App" \
         "$stage/$lower/Microsoft.Netcore.App" "$stage/$lower/Microsoft.WindowsDesktop.App"
for f in $core; do
    echo "placeholder runtime $f 8.0.8" > "$runtime/$cpu/Microsoft.NETCore.App/$(bin "$f")"
    cp "$runtime/$cpu/Microsoft.NETCore.App/$(bin "$f")" "$stage/$lower/Microsoft.Netcore.App/"
done
for f in $desktop; do
    echo "placeholder runtime $f 8.0.8" > "$runtime/$cpu/Microsoft.WindowsDesktop.App/$(bin "$f")"
    cp "$runtime/$cpu/Microsoft.WindowsDesktop.App/$(bin "$f")" "$stage/$lower/Microsoft.WindowsDesktop.App/"
done
(cd "$stage" && python3 -m zipfile -c "$stage/runtime.zip" "$lower")
mv "$stage/runtime.zip" "$runtime/$lower.zip"

older="$root/repository/9.5.0/$cpu"
mkdir -p "$older"
for f in EvroRiaService.exe.config EvroRiaService.exe EvroRiaDriver.sys EvroRiaDriver.inf EvroRiaConsent.exe \
         EvroRiaElevationui.exe EvroRiaBits.dll EvroRiaTray.exe HealthService.exe; do
    echo "placeholder $f 9.5.0" > "$older/$(bin "$f")"
done
echo "Repository laid out in $root"
