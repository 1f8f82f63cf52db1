#!/bin/bash
# Programı bu Linux makinesinde derler ve başlatır: ekran yoksa Xvfb ile openbox açar,
# tarayıcı olarak stubs/ altındaki Chrome yerine geçeni, user32.dll yerine stubs/libuser32.so'yu kullanır.
set -e
KOK=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
dotnet build "$KOK/src" -nologo -v q -clp:ErrorsOnly
gcc -shared -fPIC -o "$KOK/stubs/libuser32.so" "$KOK/stubs/user32.c" -lX11 -lXtst
EXE=$KOK/src/bin/Debug/net48/CNC-Egitim.exe
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:7
  Xvfb :7 -screen 0 1280x800x24 >/dev/null 2>&1 & EKRAN="$!"
  sleep 1
  openbox >/dev/null 2>&1 & EKRAN="$EKRAN $!"
fi
export MONO_IOMAP=all XDG_DATA_HOME=${XDG_DATA_HOME:-$KOK/stubs} LD_LIBRARY_PATH=$KOK/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
[ -n "$BASLATMA" ] || exec mono "$EXE" "$@"
