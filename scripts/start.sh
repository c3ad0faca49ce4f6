#!/usr/bin/env bash
# Starts the program the way its user does on this machine: the stand-in servers it talks to on
# loopback, then VelriTia.exe under a virtual display. Arguments go to VelriTia.exe (-startup, file paths).
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/https-cert.sh
dotnet build Security.slnx -v q -nologo
mono stubs/TimestampServer/bin/Debug/net48/TimestampServer.exe http://127.0.0.1:8095/ &
mono stubs/MobileSignatureService/bin/Debug/net48/MobileSignatureService.exe http://127.0.0.1:8096/ &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
cd 001_VelriTia/bin/Debug/net48
xvfb-run -a mono VelriTia.exe "$@"
