#!/bin/sh
# サンプル（stubs/sample）を代替品だけで受信する: socat で pty の対を作り、一端でハンディターミナルの
# 代わり（bin/HandyTerminal.exe）が送り、他端で bin/BhtYmRcv.exe が受信してテーブルを出力する。
# 表示が無ければ Xvfb の下で動かす。先に make build（または make sample）。
set -e
cd "$(dirname "$0")/.."
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$dir/rcv" pty,raw,echo=0,link="$dir/ht" &
socat_pid=$!
trap 'kill $socat_pid $ht_pid 2>/dev/null || true; rm -rf "$dir"' EXIT
while [ ! -e "$dir/rcv" ] || [ ! -e "$dir/ht" ]; do sleep 0.1; done
mono bin/HandyTerminal.exe "$dir/ht" stubs/sample/SAMPLE.FLD stubs/sample/SAMPLE.DAT &
ht_pid=$!
if [ -n "$DISPLAY" ]; then
	mono bin/BhtYmRcv.exe "$dir/rcv" 115200
else
	xvfb-run -a mono bin/BhtYmRcv.exe "$dir/rcv" 115200
fi
