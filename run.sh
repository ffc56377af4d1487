#!/usr/bin/env bash
# Starts the site stand-in, points the program at it through its own site_url setting, and
# starts the program (under xvfb-run when there is no display). Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/site/start.sh
dotnet build src/MelbeLix.csproj -nologo -v q -clp:ErrorsOnly
prefs="${XDG_CONFIG_HOME:-$HOME/.config}/MelbeLix/prefs.json"
mkdir -p "$(dirname "$prefs")"
python3 - "$prefs" "${MELBELIX_SITE:-https://localhost:8443}" <<'PY'
import json, sys
path, url = sys.argv[1], sys.argv[2]
try: prefs = json.load(open(path, encoding="utf-8"))
except Exception: prefs = {}
prefs["site_url"] = url
json.dump(prefs, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY
app=(dotnet src/bin/Debug/net10.0/MelbeLix.dll "$@")
if [ -n "${DISPLAY:-}" ]; then exec "${app[@]}"; fi
exec xvfb-run -a -s "-screen 0 1400x900x24" "${app[@]}"
