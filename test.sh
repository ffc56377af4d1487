#!/usr/bin/env bash
# Builds and runs the tests against the site stand-in, which it starts and stops.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/site/start.sh
trap 'bash stubs/site/start.sh stop' EXIT
dotnet test tests/MelbeLix.Tests -nologo -clp:ErrorsOnly
