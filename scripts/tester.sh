#!/usr/bin/env bash
# Construit la solution et passe tous les tests.
# FFmpeg 7.1 est construit au besoin (scripts/construire-ffmpeg.sh) ; Xvfb et PulseAudio sont démarrés s'ils ne tournent pas.
# Dernière ligne : « N passed, N failed ».
set -uo pipefail
racine="$(cd "$(dirname "$0")/.." && pwd)"
cd "$racine"

bash scripts/construire-ffmpeg.sh >&2 || { echo "construction de FFmpeg impossible" >&2; exit 1; }
export RALNERO_FFMPEG_DIR="$racine/.ffmpeg/lib"

# Écran virtuel pour la capture X11 et les fenêtres.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
fi
if command -v Xvfb >/dev/null && ! xdpyinfo >/dev/null 2>&1; then
  Xvfb "$DISPLAY" -screen 0 1920x1080x24 -nolisten tcp >/dev/null 2>&1 &
  for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
fi
# Son : un démon PulseAudio pour l'utilisateur courant.
if command -v pulseaudio >/dev/null && ! pactl info >/dev/null 2>&1; then
  pulseaudio --start --exit-idle-time=-1 >/dev/null 2>&1 || true
fi

resultats="$racine/build/tests"
rm -rf "$resultats"
dotnet test RalneRo.slnx --logger "trx;LogFileName=resultats.trx" --results-directory "$resultats"
code=$?

reussis=0; echoues=0
for f in $(find "$resultats" -name '*.trx' 2>/dev/null); do
  compteurs=$(grep -o '<Counters [^>]*>' "$f" | head -1)
  p=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<<"$compteurs")
  e=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<<"$compteurs")
  reussis=$((reussis + ${p:-0})); echoues=$((echoues + ${e:-0}))
done
if [ "$code" -ne 0 ] && [ "$echoues" -eq 0 ]; then echoues=1; fi
echo "$reussis passed, $echoues failed"
exit "$code"
