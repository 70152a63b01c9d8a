#!/usr/bin/env bash
# Builds the controller, lays out the install folder install/ (git-ignored): the build output with
# the stand-ins of stubs/ where the real install has the agent, PowerShell and the installer; then
# starts the controller there under Mono (in Xvfb when there is no display). Arguments pass on,
# so `bash start.sh --background` is the autostart task's start.
set -e
cd "$(dirname "$0")"
dotnet build src -o install -nologo -v q -clp:NoSummary > install.log || { cat install.log; exit 1; }
mkdir -p install/runtime install/app/dist/drariren-agent install/installer install/WindowsPowerShell/v1.0 install/bin
cp -u stubs/node.exe install/runtime/; cp -u stubs/cli.js install/app/dist/drariren-agent/; cp -u stubs/setup.ps1 install/installer/
cp -u stubs/powershell.exe install/WindowsPowerShell/v1.0/; cp -u stubs/xdg-open install/bin/
cd install
export PATH="$PWD/bin:$PATH"
if [ -n "$DISPLAY" ]; then exec mono Drariren.Desktop.exe "$@"; else exec xvfb-run -a mono Drariren.Desktop.exe "$@"; fi
