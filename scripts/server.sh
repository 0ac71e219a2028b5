#!/usr/bin/env bash
# 在 127.0.0.1:$1 上启动 IM 服务器替身（状态文件 $2），等它开始监听；已有进程在监听时直接复用。
port=$1 state=$2
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
listening && exit 0
mkdir -p "$(dirname "$state")"
dotnet "$(dirname "$0")/../stubs/ImServer/bin/Release/net10.0/ImServer.dll" --urls "http://127.0.0.1:$port" --state "$state" >"$state.log" 2>&1 &
echo $! >"$state.pid"
for _ in $(seq 100); do listening && exit 0; sleep 0.2; done
echo "IM 服务器替身没有启动，见 $state.log" >&2
exit 1
