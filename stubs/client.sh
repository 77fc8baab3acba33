#!/usr/bin/env bash
# Lays out a stand-in game client folder in DIR (usage: stubs/client.sh DIR), as a player's folder looks: MimeVo.exe from its build output, the stand-ins CoLoader.exe and DallaLioUpdater.exe where they are built, and blank placeholders for the game (which is not rebuilt).
set -euo pipefail
dir=${1:?usage: stubs/client.sh DIR}
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$dir/Env_DX9" "$dir/ini"
cp "$root/src/bin/Debug/net48/MimeVo.exe" "$dir/"
for stub in CoLoader DallaLioUpdater; do
  exe="$root/stubs/$stub/bin/Debug/net48/$stub.exe"
  if [ -f "$exe" ]; then cp "$exe" "$dir/"; fi
done
: > "$dir/CoHook.dll"
head -c 100000 /dev/zero > "$dir/Env_DX9/Conquer.exe"
printf '[Loader]\r\nClientFolder=C:\\Games\\Client\\Env_DX9\r\n' > "$dir/LoaderConfig.ini"
printf '[ScreenMode]\r\nScrWidth=800\r\nScrHeight=600\r\nFullScrType=0\r\nScreenModeRecord=0\r\n' > "$dir/ini/GameSetup.Ini"
