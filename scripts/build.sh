#!/usr/bin/env bash
# 安装缺少的系统包（Mono、Xvfb、中文字体），然后构建程序、IM 服务器替身和测试。
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
for p in mono-complete xvfb xauth fonts-wqy-microhei openbox; do dpkg -s "$p" >/dev/null 2>&1 || need+=("$p"); done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi
dotnet build IxvaLio.slnx -c Release -nologo -clp:ErrorsOnly
