#!/usr/bin/env bash
# 构建，在空闲的回环端口上启动全新的 IM 服务器替身（新状态文件、临时 XDG_CONFIG_HOME），在 Xvfb 下运行测试，最后停掉替身。
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/build.sh
work=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
trap 'kill "$(cat "$work/state.json.pid" 2>/dev/null)" 2>/dev/null; rm -rf "$work"' EXIT
scripts/server.sh "$port" "$work/state.json"
export IXVALIO_SERVER="http://127.0.0.1:$port" IXVALIO_SITE="http://127.0.0.1:$port" XDG_CONFIG_HOME="$work/config" MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x800x24" bash -c 'openbox & sleep 1; dotnet test "$@"' _ tests/IxvaLio.Tests/IxvaLio.Tests.csproj -c Release --no-build "$@"
