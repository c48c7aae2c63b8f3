#!/bin/bash
# Yedek (stand-in): üreticinin güncelleme sunucusu (sytato.example) yerine.
# DIZIN'de manifest.json yoksa oraya örnek paketler (SytaTo.exe ve Kaldir.exe yer tutucuları ile birkaç MB veri, tar.xz)
# ve onların gerçek boyut ve SHA-256'larıyla manifest.json yazar, sonra DIZIN'i
# 127.0.0.1:PORT'ta Debian'ın nginx'i ile sunar: Range istekleri karşılanır, hız HIZ ile
# sınırlanır (nginx limit_rate; 0 sınırsız), erişimler DIZIN/erisim.log'a yazılır.
# Kullanım: bash stubs/sunucu.sh DIZIN PORT [HIZ]     (HIZ öntanımlı 1m, saniyede bayt)
set -eu
dizin=$(mkdir -p "$1" && cd "$1" && pwd)
port=$2
hiz=${3:-1m}

paket() {   # anahtar ad gpu MB aciklama
  local k="$dizin/$1"
  rm -rf "$k" && mkdir -p "$k"
  echo "SytaTo $1 (yer tutucu)" > "$k/SytaTo.exe"
  echo "SytaTo kaldırıcı (yer tutucu)" > "$k/Kaldir.exe"
  head -c "$(($4 * 1048576))" /dev/urandom > "$k/veri.bin"
  XZ_OPT=-0 tar -C "$k" -cJf "$dizin/sytato-$1.tar.xz" SytaTo.exe Kaldir.exe veri.bin
  printf '    {"anahtar": "%s", "ad": "%s", "aciklama": "%s", "gpu": %s, "adres": "sytato-%s.tar.xz", "boyut": %s, "acik_boyut": %s, "sha256": "%s"}' \
    "$1" "$2" "$5" "$3" "$1" "$(stat -c %s "$dizin/sytato-$1.tar.xz")" "$(du -sb "$k" | cut -f1)" \
    "$(sha256sum "$dizin/sytato-$1.tar.xz" | cut -d' ' -f1)"
  rm -rf "$k"
}

if [ ! -f "$dizin/manifest.json" ]; then
  {
  echo '{"surum": "2.4.0", "paketler": ['
  paket tam Tam true 12 "Yapay zeka adımları NVIDIA ekran kartında çalışır."; echo ,
  paket standart Standart false 8 "Yapay zeka adımları işlemcide çalışır."; echo ,
  paket hafif Hafif false 4 "Yapay zeka adımları olmadan, eski bilgisayarlar için."; echo
  echo ']}'
  } > "$dizin/manifest.yeni"
  mv "$dizin/manifest.yeni" "$dizin/manifest.json"
fi

cat > "$dizin/nginx.conf" <<KONF
daemon off;
master_process off;
user root;
pid $dizin/nginx.pid;
error_log $dizin/hata.log;
events {}
http {
  log_format kisa '\$http_range \$status \$body_bytes_sent \$request_uri';
  access_log $dizin/erisim.log kisa;
  client_body_temp_path $dizin;
  default_type application/octet-stream;
  server {
    listen 127.0.0.1:$port;
    root $dizin;
    limit_rate $hiz;
  }
}
KONF
echo "sunucu: http://127.0.0.1:$port/manifest.json"
exec nginx -c "$dizin/nginx.conf"
