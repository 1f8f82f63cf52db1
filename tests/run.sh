#!/bin/bash
# Programın işlerini sınar: her sınama derlenmiş exe'yi kendi süreci olarak Mono ile başlatır,
# tarayıcı yerine argümanlarını yazıp bekleyen bir betikle.
INDIR=$(mktemp -d); BASLATMA=1 . "$(dirname "$0")/../baslat.sh" || exit 1
set +e
trap 'kill $ARKA 2>/dev/null; pkill -f "$EXE"' EXIT
gecen=0; kalan=0
dene() { if eval "$2"; then gecen=$((gecen + 1)); echo "ok: $1"; else kalan=$((kalan + 1)); echo "HATA: $1"; fi; }
# Sınama klasörü D: TMPDIR, tarayıcı yerine geçen betik ($1 komutunu çalıştırır; yoksa bekler).
yeni() {
  D=$(mktemp -d); mkdir -p "$D/tmp/cnc-guncelle" "$D/xdg/Google/Chrome/Application" "$D/bin"
  printf '#!/bin/sh\necho "$@" >> %s/arg\necho $$ > %s/pid\nexec %s\n' "$D" "$D" "${1:-sleep 600}" > "$D/xdg/Google/Chrome/Application/chrome.exe"
  chmod +x "$D/xdg/Google/Chrome/Application/chrome.exe"
}
calistir() { TMPDIR=$D/tmp XDG_DATA_HOME=$D/xdg PATH=$D/bin:$PATH mono "${@:-$EXE}" & P=$!; }
bekle() { for i in $(seq 100); do eval "$1" && return 0; sleep 0.2; done; return 1; }
bitti() { bekle "! kill -0 $P 2>/dev/null"; }
kutu() { xwininfo -root -tree | grep -q "CNC Programlama"; }
tamam() { xdotool search --name "CNC Programlama" windowactivate --sync key Return; }
U=http://127.0.0.1:47384

# İş 1 ve 3: başlangıç, eski güncellemelerin silinmesi, sayfanın sunulması, tarayıcıyla birlikte bitiş.
sayfa_sunulur() {
  curl -sf $U/ | gunzip | grep -q "/pencere?" && curl -s $U/ | gunzip | grep -q "/guncelle?" &&
  curl -sf $U/index.html | gunzip | grep -q "/pencere?" && curl -sf "$U/?a=1" | gunzip | grep -q "/guncelle?" &&
  [ "$(curl -s -o /dev/null -w '%{http_code}' $U/yok)" = 404 ] &&
  exec 3<>/dev/tcp/127.0.0.1/47384 && printf 'HEAD / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n' >&3 && cat <&3 > "$D/bas" &&
  grep -q "200 OK" "$D/bas" && [ "$(tail -c 4 "$D/bas" | od -An -tx1 | tr -d ' ')" = 0d0a0d0a ]
}
yeni; touch -d '-25 hours' "$D/tmp/cnc-guncelle/eski.exe"; touch "$D/tmp/cnc-guncelle/yeni.exe"
calistir; bekle "[ -s $D/arg ]"
dene "tarayıcı uygulama penceresiyle açılır" 'grep -q -- "--app=$U/ " $D/arg'
dene "24 saatten eski güncelleme silinir, yenisi kalır" '[ ! -e $D/tmp/cnc-guncelle/eski.exe ] && [ -e $D/tmp/cnc-guncelle/yeni.exe ]'
dene "sayfa gzip ile sunulur, başka yol 404, HEAD gövdesiz" sayfa_sunulur
kill "$(cat "$D/pid")"
dene "tarayıcı kapanınca program biter" bitti

# Bağlantı noktası doluysa başka bir nokta tarayıcıya verilir.
python3 -c 'import socket,time; s=socket.socket(); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); s.bind(("127.0.0.1",47384)); s.listen(); time.sleep(30)' & Q=$!
yeni; sleep 0.5; calistir; bekle "[ -s $D/arg ]"
PORT=$(grep -o '127.0.0.1:[0-9]*' "$D/arg" | cut -d: -f2)
dene "dolu bağlantı noktasında başka noktadan sunar" '[ "$PORT" != 47384 ] && curl -sf http://127.0.0.1:$PORT/ | gunzip | grep -q /pencere'
kill "$(cat "$D/pid")" $Q; bitti

# İş 2: Chrome yoksa adres varsayılan tarayıcıya (xdg-open) gider, bilgi kutusu açıkken sayfa sunulur.
yeni; rm -r "$D/xdg/Google"
printf '#!/bin/sh\necho "$1" > %s/acilan\n' "$D" > "$D/bin/xdg-open"; chmod +x "$D/bin/xdg-open"
calistir
dene "Chrome yokken adres xdg-open ile açılır, bilgi kutusu açıkken sayfa sunulur" 'bekle kutu && kill -0 $P && [ "$(cat $D/acilan)" = $U/ ] && curl -sf $U/ | gunzip | grep -q /pencere'
tamam; dene "bilgi kutusunun Tamam'ı programı bitirir" bitti

# İş 7: sayfa kaynağı bozuksa hata kutusu çıkar, sunucu açılmaz.
yeni; cp "$EXE" "$D/bozuk.exe"
python3 - "$D/bozuk.exe" "$KOK/src/obj/Debug/net48/sayfa.bin" <<'PY'
import sys
exe = bytearray(open(sys.argv[1], 'rb').read()); kaynak = open(sys.argv[2], 'rb').read()
i = exe.find(kaynak) + len(kaynak) - 17  # son blok dolgusu geçersiz olsun
exe[i] ^= 0xFF; open(sys.argv[1], 'wb').write(exe)
PY
calistir "$D/bozuk.exe"
dene "bozuk kaynakta hata kutusu, sunucu ve tarayıcı yok" 'bekle kutu && kill -0 $P && ! curl -s $U/ && [ ! -e $D/arg ]'
tamam; dene "hata kutusunun Tamam'ı programı bitirir" bitti

# İş 4: pencere komutları, user32 yerine geçenle openbox altındaki pencereyi değiştirir.
yeni "xmessage -title Deneme-Penceresi pencere"; calistir; bekle "xprop -name Deneme-Penceresi WM_STATE 2>/dev/null | grep -q Normal"
pencere() { [ "$(curl -s -o /dev/null -w '%{http_code}' -H "Sec-Fetch-Site: ${2:-same-origin}" "$U/pencere?k=$1&t=Deneme-Penceresi&f=0")" = 204 ] && sleep 1; }
durum() { xprop -name Deneme-Penceresi WM_STATE _NET_WM_STATE; }
read X Y W H < <(xprop -root _NET_WORKAREA | tr -d , | cut -d' ' -f3-6)
read x y w h < <(pencere normal && xwininfo -name Deneme-Penceresi | awk '/Absolute upper-left X/{x=$NF} /Absolute upper-left Y/{y=$NF} /Width/{w=$NF} /Height/{h=$NF} END{print x, y, w, h}')
dene "normal: çalışma alanının %72 x %78'i, ortada" '[ "$w $h" = "$((W * 72 / 100)) $((H * 78 / 100))" ] && [ $(((x + w / 2 - X - W / 2) ** 2 + (y + h / 2 - Y - H / 2) ** 2)) -lt 900 ]'
dene "kucult: simge durumuna iner, başka sitenin isteğiyle inmez" 'pencere kucult cross-site && ! durum | grep -q Iconic && pencere kucult && durum | grep -q Iconic'
dene "buyut: simgeden çıkıp ekranı kaplar" 'pencere buyut && s=$(durum) && [[ $s == *MAXIMIZED_HORZ* && $s != *Iconic* ]]'
kill "$(cat "$D/pid")"; bitti

# İş 5 ve 6: güncelleme sitenin yerine geçenden indirilir, denetlenir, çalışan kopyanın yerine geçip yeniden başlar.
guncelle() { curl -s -o "$D/cevap" -w '%{http_code}' -H "Host: ${3:-127.0.0.1:47384}" -H "Sec-Fetch-Site: ${4:-same-origin}" "$U/guncelle?u=$1&sha=$2"; }
SITE=https://pellelin.com/indir
{ cat "$EXE"; head -c 300000 /dev/zero; } > "$INDIR/yeni.exe"; SHA=$(sha256sum "$INDIR/yeni.exe" | cut -d' ' -f1)
yeni; cp "$EXE" "$D/CNC-Egitim.exe"; calistir "$D/CNC-Egitim.exe"; bekle "[ -s $D/arg ]"
dene "güncelleme 200 ok ile kabul edilir" '[ "$(guncelle $SITE/yeni.exe $SHA)" = 200 ] && [ "$(cat $D/cevap)" = ok ]'
dene "yeni sürüm eskinin yerine geçer, tarayıcı yeniden açılır" 'bekle "[ \$(wc -l < $D/arg) = 2 ]" && cmp -s "$D/CNC-Egitim.exe" "$INDIR/yeni.exe"'
kill "$(cat "$D/pid")"; bekle "! pgrep -f $D/CNC-Egitim.exe >/dev/null"

# Güncellemenin denetimleri: her biri 500 ve kendi hata metni; program dosyası değişmez.
head -c 100000 "$INDIR/yeni.exe" > "$INDIR/kucuk.exe"
{ printf XX; tail -c +3 "$INDIR/yeni.exe"; } > "$INDIR/mzsiz.exe"
{ printf MZ; head -c 300000 /dev/zero; } > "$INDIR/sirketsiz.exe"
red() { M=$1; shift; [ "$(guncelle "$@")" = 500 ] && [ "$(cat $D/cevap)" = "$M" ] && cmp -s "$D/CNC-Egitim.exe" "$EXE"; }
yeni; cp "$EXE" "$D/CNC-Egitim.exe"; calistir "$D/CNC-Egitim.exe"; bekle "[ -s $D/arg ]"
G="hata: İndirilen dosya geçerli bir program değil."
dene "denetimler: özet, adres, boyut, MZ, şirket adı, Host, başka site" 'red "hata: Dosya özeti uyuşmuyor, güncelleme iptal edildi." $SITE/yeni.exe $(printf %064d 0) &&
  red "hata: Güvenilmeyen güncelleme adresi." https://example.com/indir/yeni.exe && red "$G" $SITE/kucuk.exe && red "$G" $SITE/mzsiz.exe &&
  red "hata: İndirilen dosya bu programa ait görünmüyor." $SITE/sirketsiz.exe && red "hata: Geçersiz istek." $SITE/yeni.exe $SHA localhost:47384 &&
  red "hata: Geçersiz istek." $SITE/yeni.exe $SHA 127.0.0.1:47384 cross-site'
kill "$(cat "$D/pid")"; bitti

echo "$gecen passed, $kalan failed"
[ "$kalan" = 0 ]
