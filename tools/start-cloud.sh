#!/usr/bin/env bash
# Starts the cloud stand-in (BackService.CloudServer in PDS.Stubs) in the background, at the address of the cloud
# settings (registry HKLM\SOFTWARE\Elvetia-Teltaza\SHTTP; set to 127.0.0.1:10090 if missing). Rows sent to it are kept in bin/cloud.
cd "$(dirname "$0")/../bin" || exit 1
pgrep -f "BackService.CloudServer" >/dev/null && exit 0
rm -f cloud.log
MONO_PATH=. nohup csharp -r:PDS.Stubs.dll -e 'BackService.CloudServer.Run("cloud");' >cloud.log 2>&1 &
for i in $(seq 1 40); do grep -q "in ascolto" cloud.log 2>/dev/null && exit 0; sleep 0.5; done
cat cloud.log; exit 1
