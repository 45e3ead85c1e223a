#!/usr/bin/env bash
# Makes the launcher's packages (zip files) from the runtime stand-in in stubs/Runtime:
# NDC_Required.pkg, NDC_Update.pkg, the older single NDC_Data.pkg and BDC_Module.pkg.
# Usage: make-packages.sh OUT_DIR [LABEL]   (LABEL is written into each package, so that labels give different packages)
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
out=$(cd "$1" && pwd)
label=${2:-1}
dotnet build -nologo -v q "$here/Runtime/Runtime.csproj" > /dev/null
exe=$here/Runtime/bin/Debug/net48/RuntimeStandIn.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/required/Runtime_Data" "$work/update/Resources" "$work/data" "$work/bdc"
echo "$label" > "$work/required/Runtime_Data/version.txt"
echo "$label" > "$work/update/Resources/version.txt"
cp "$exe" "$work/update/NDC_Update_Runtime.exe"
cp "$exe" "$work/data/NDC_Runtime.exe"
echo "{\"version\": \"$label\"}" > "$work/bdc/module.json"
pack() { rm -f "$out/$1"; (cd "$work/$2" && python3 -m zipfile -c "$out/$1" *); }
pack NDC_Required.pkg required
pack NDC_Update.pkg update
pack NDC_Data.pkg data
pack BDC_Module.pkg bdc
