#!/usr/bin/env bash
# Stand-in installer for the AccuLine application (stubs/AccuLine): as root, it creates the
# registry key and install folder that AccuLineApi checks, with the stand-in's build in it and an
# empty placeholder for every other file in the library's list.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/AccuLine
dir=/Northwind/AccuLine
mkdir -p "${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/wow6432node/northwind corporation/acculine" "$dir/dll"
sed -n '/AccuLineFiles = /,/};/s/.*"\(.*\)".*/\1/p' src/AccuLineClass.cs | while read -r file; do touch "$dir/$file"; done
cp stubs/AccuLine/bin/Debug/net48/{AccuLine.exe,AccuLine.exe.config,AccuLineApi.dll} "$dir"
