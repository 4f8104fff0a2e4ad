#!/usr/bin/env bash
# Construit FFmpeg 7.1 (libavcodec.so.61, celui que charge FFmpeg.AutoGen 7.1.1) à partir
# du paquet source « ffmpeg » de Debian 13 (trixie), sur Debian 12 (amd64 ou arm64).
# Debian 12 n'a que FFmpeg 5.1, dont les structures diffèrent : il n'est jamais utilisé.
#
# - Dépendances de construction prises dans Debian 12 (nasm, libx264-dev, libopus-dev...).
# - Source récupérée par apt dans un dossier apt privé (sa propre sources.list avec une
#   ligne deb-src pour trixie, ses propres listes et cache) : les sources du système
#   restent intactes.
# - Construction minimale et partagée : encodeurs libx264 et libopus ; décodeurs h264,
#   hevc et opus ; swscale, swresample.
# - Installation dans <dépôt>/.ffmpeg (ignoré par git). Le script affiche le dossier lib/
#   à mettre dans RALNERO_FFMPEG_DIR.
#
# Idempotent : si les bibliothèques sont déjà là, il n'affiche que le dossier lib/.
# Usage (root) : export RALNERO_FFMPEG_DIR="$(scripts/construire-ffmpeg.sh)"
set -euo pipefail

RACINE="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
DEST="$RACINE/.ffmpeg"
LIB="$DEST/lib"
# Le miroir Debian est celui que les sources apt du système utilisent déjà.
MIROIR="$(grep -rhoE '^(URIs:|deb) +[^ ]+/debian/?( |$)' /etc/apt/sources.list /etc/apt/sources.list.d/ 2>/dev/null | awk '{print $2}' | head -1 || true)"
BIBLIOTHEQUES=(libavutil.so.59 libavcodec.so.61 libswscale.so.8 libswresample.so.5)

construite() {
    local b
    for b in "${BIBLIOTHEQUES[@]}"; do
        [ -e "$LIB/$b" ] || return 1
    done
}

# Seul le dossier lib/ va sur la sortie standard ; tout le reste part sur stderr.
exec 3>&1 1>&2

if construite; then
    echo "$LIB" >&3
    exit 0
fi

if [ "$(id -u)" -ne 0 ]; then
    echo "construire-ffmpeg.sh : à lancer en root (apt-get)." >&2
    exit 1
fi

export DEBIAN_FRONTEND=noninteractive

# 1. Dépendances de construction, depuis Debian 12.
PAQUETS=(build-essential pkg-config dpkg-dev xz-utils libx264-dev libopus-dev)
case "$(dpkg --print-architecture)" in
    amd64|i386) PAQUETS+=(nasm) ;;   # assembleur x86 ; inutile sur arm64
esac
for paquet in "${PAQUETS[@]}"; do
    if ! dpkg-query -W -f='${Status}' "$paquet" 2>/dev/null | grep -q "install ok installed"; then
        apt-get update -q
        apt-get install -y -q --no-install-recommends "${PAQUETS[@]}"
        break
    fi
done

# 2. Paquet source de trixie, par un dossier apt privé.
APT="$DEST/apt"
mkdir -p "$APT/etat/lists/partial" "$APT/cache/archives/partial" "$DEST/src"
echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $MIROIR trixie main" \
    > "$APT/sources.list"
OPTIONS_APT=(
    -o Dir::Etc::sourcelist="$APT/sources.list"
    -o Dir::Etc::sourceparts=-
    -o Dir::State="$APT/etat"
    -o Dir::Cache="$APT/cache"
    -o APT::Sandbox::User=root
    -o Acquire::Languages=none
)
apt-get "${OPTIONS_APT[@]}" update -q
rm -rf "$DEST/src"
mkdir -p "$DEST/src"
(cd "$DEST/src" && apt-get "${OPTIONS_APT[@]}" source -q ffmpeg)
SOURCE="$(find "$DEST/src" -mindepth 1 -maxdepth 1 -type d -name 'ffmpeg-7.1*' | head -n 1)"
if [ -z "$SOURCE" ]; then
    echo "construire-ffmpeg.sh : source ffmpeg 7.1 introuvable dans $DEST/src." >&2
    exit 1
fi

# 3. Configuration minimale, construction, installation dans .ffmpeg/.
cd "$SOURCE"
./configure \
    --prefix="$DEST" \
    --enable-shared --disable-static \
    --disable-programs --disable-doc --disable-debug \
    --disable-autodetect --disable-everything \
    --disable-avformat --disable-avdevice --disable-avfilter --disable-postproc \
    --enable-gpl --enable-libx264 --enable-libopus \
    --enable-encoder=libx264,libopus \
    --enable-decoder=h264,hevc,opus \
    --enable-parser=h264,hevc,opus \
    --enable-swscale --enable-swresample
make -j"$(nproc)"
make install

if ! construite; then
    echo "construire-ffmpeg.sh : bibliothèques attendues absentes de $LIB." >&2
    exit 1
fi
rm -rf "$DEST/src" "$APT"
echo "$LIB" >&3
