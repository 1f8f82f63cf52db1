#!/bin/bash
# Programı bu Linux makinesinde derler ve başlatır: ekran yoksa Xvfb ile openbox açar,
# tarayıcı olarak stubs/ altındaki Chrome yerine geçeni, user32.dll yerine stubs/libuser32.so'yu kullanır,
# indirme sitesi yerine stubs/indirme_sitesi.py'yi (INDIR klasörünü, yoksa stubs/indir'i sunar).
set -e
KOK=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
dotnet build "$KOK/src" -nologo -v q -clp:ErrorsOnly
gcc -shared -fPIC -o "$KOK/stubs/libuser32.so" "$KOK/stubs/user32.c" -lX11 -lXtst
EXE=$KOK/src/bin/Debug/net48/CNC-Egitim.exe
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:7
  Xvfb :7 -screen 0 1280x800x24 >/dev/null 2>&1 & ARKA="$!"
  sleep 1
  openbox >/dev/null 2>&1 & ARKA="$ARKA $!"
fi
EV=$KOK/stubs/ev; INDIR=${INDIR:-$KOK/stubs/indir}
mkdir -p "$EV/.config/.mono/new-certs/Trust" "$INDIR"
if [ ! -e "$EV/site.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=pellelin.com -addext subjectAltName=DNS:pellelin.com,DNS:www.pellelin.com \
    -keyout "$EV/site.key" -out "$EV/site.pem" 2>/dev/null
  cp "$EV/site.pem" "$EV/.config/.mono/new-certs/Trust/$(openssl x509 -subject_hash -noout -in "$EV/site.pem").0"
fi
pkill -f "$KOK/stubs/indirme_sitesi.py" || true
python3 "$KOK/stubs/indirme_sitesi.py" 47385 "$INDIR" "$EV/site.pem" "$EV/site.key" 2>/dev/null & ARKA="$ARKA $!"
export http_proxy=http://127.0.0.1:47385 no_proxy=127.0.0.1,localhost HOME=$EV
export MONO_IOMAP=all XDG_DATA_HOME=${XDG_DATA_HOME:-$KOK/stubs} LD_LIBRARY_PATH=$KOK/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
[ -n "$BASLATMA" ] || exec mono "$EXE" "$@"
