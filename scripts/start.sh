#!/usr/bin/env bash
# 启动微维 PC 版：构建，在 127.0.0.1:5180 启动（或复用）IM 服务器替身，再用 mono 运行 IxvaLio.exe。
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/build.sh >/dev/null
port=${IXVALIO_PORT:-5180}
scripts/server.sh "$port" "${XDG_CONFIG_HOME:-$HOME/.config}/IxvaLio/server/state.json"
export IXVALIO_SERVER="http://127.0.0.1:$port" IXVALIO_SITE="http://127.0.0.1:$port" MONO_IOMAP=all
exe=src/bin/Release/net48/IxvaLio.exe
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a mono "$exe"; else exec mono "$exe"; fi
