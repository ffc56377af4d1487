#!/usr/bin/env bash
# Stand-in for the film site (stubs/site), NOT the real site: builds it if needed, starts it in the
# background (log + pid in the state folder), trusts its localhost certificate system-wide (as root),
# waits until the API answers and prints the site URL as the last line.
# Usage: start.sh [start|stop|restart|status]   env: SITE_HTTPS_PORT (8443) SITE_MEDIA_PORT (8480)
#        SITE_STATE_DIR (stubs/site/.state) SITE_UPDATES=on (config offers the seed's update)
set -euo pipefail
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATE="${SITE_STATE_DIR:-$DIR/.state}"
HTTPS_PORT="${SITE_HTTPS_PORT:-8443}"
MEDIA_PORT="${SITE_MEDIA_PORT:-8480}"
URL="https://localhost:$HTTPS_PORT"
PIDF="$STATE/site.pid" LOG="$STATE/site.log" CERT="$STATE/cert.pem"
DLL="$DIR/bin/Release/net10.0/Site.dll"
TRUST=/usr/local/share/ca-certificates/melbelix-standin.crt
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1
mkdir -p "$STATE"

say() { echo "site stand-in: $*" >&2; }
running() { [ -f "$PIDF" ] && kill -0 "$(cat "$PIDF")" 2>/dev/null && grep -q Site.dll "/proc/$(cat "$PIDF")/cmdline" 2>/dev/null; }
answers() { [ -f "$CERT" ] && curl -sf --max-time 5 --cacert "$CERT" "$URL/wp-json/mobile/v2/config" -o /dev/null; }

stop() {
  if running; then
    kill "$(cat "$PIDF")"
    for _ in $(seq 50); do running || break; sleep 0.2; done
    running && kill -9 "$(cat "$PIDF")" 2>/dev/null || true
    say "stopped"
  else say "not running"; fi
  rm -f "$PIDF"
}

build() {
  if [ ! -f "$DLL" ] || [ -n "$(find "$DIR" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL" -print -quit)" ]; then
    say "building"
    if ! dotnet build "$DIR/Site.csproj" -c Release -nologo -v q > "$STATE/build.log" 2>&1; then
      tail -30 "$STATE/build.log" >&2; say "build failed"; exit 1
    fi
  fi
}

trust() {
  if [ "$(id -u)" != 0 ]; then say "not root: trust $CERT yourself (e.g. sudo cp it to $TRUST && sudo update-ca-certificates)"; return; fi
  cmp -s "$CERT" "$TRUST" 2>/dev/null && return
  if ! command -v update-ca-certificates > /dev/null; then
    (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ca-certificates) > /dev/null 2>&1 || true
  fi
  mkdir -p "$(dirname "$TRUST")"
  cp "$CERT" "$TRUST"
  update-ca-certificates > /dev/null 2>&1 || say "update-ca-certificates failed"
  say "certificate trusted ($TRUST)"
}

start() {
  if answers; then trust; say "already running"; echo "$URL"; return 0; fi
  running && stop
  build
  command -v curl > /dev/null || { say "curl is needed"; exit 1; }
  : > "$LOG"
  cd "$DIR"
  nohup dotnet "$DLL" --seed "$DIR/seed.json" --state "$STATE" --https-port "$HTTPS_PORT" --media-port "$MEDIA_PORT" >> "$LOG" 2>&1 < /dev/null &
  echo $! > "$PIDF"
  for i in $(seq 240); do
    if ! kill -0 "$(cat "$PIDF")" 2>/dev/null; then tail -20 "$LOG" >&2; say "server exited"; exit 1; fi
    [ -f "$CERT" ] && [ "$i" -ge 2 ] && trust
    answers && break
    [ "$i" = 240 ] && { tail -20 "$LOG" >&2; say "no answer after 120 s"; exit 1; }
    sleep 0.5
  done
  say "API $URL/wp-json  media http://127.0.0.1:$MEDIA_PORT/media  cert $CERT  log $LOG (OTP codes are printed there)"
  echo "$URL"
}

case "${1:-start}" in
  start) start ;;
  stop) stop ;;
  restart) stop; start ;;
  status) if answers; then say "running (pid $(cat "$PIDF" 2>/dev/null || echo '?'))"; echo "$URL"; else say "not running"; exit 1; fi ;;
  *) echo "usage: $0 [start|stop|restart|status]" >&2; exit 2 ;;
esac
