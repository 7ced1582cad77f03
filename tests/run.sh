#!/usr/bin/env bash
# End-to-end tests: the built Launcher.exe, run under Mono as users run it, in a scratch copy of its
# build output, against the update server stand-in serving a scratch client folder.
set -u
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s -noreset bash "$0" "$@"
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q src/Launcher/Launcher.csproj || exit 1
dotnet build -c Release -nologo -v q stubs/BeautyClient/BeautyClient.csproj || exit 1

tmp=$(mktemp -d) port=18181 passed=0 failed=0 pid= server=
trap 'kill $pid $server 2>/dev/null; rm -rf "$tmp"' EXIT
app=$tmp/app srv=$tmp/srv home=$tmp/home
cp -r src/Launcher/bin/Release/net48 "$app"
sed -i "s/18080/$port/" "$app/config.json"
mkdir -p "$srv/Skin" "$home/Desktop" "$app/Beauty/UI"
cp stubs/BeautyClient/bin/Release/net48/BeautyClient.exe "$srv"
echo one > "$srv/a.txt"
echo css > "$srv/Skin/main.css"
touch "$home/Desktop/美业管家.lnk" "$app/Beauty/UI/cache.html"

check() {
	if eval "$2"; then passed=$((passed + 1)); echo "PASS $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi
}
# true once the command given holds, false after 30 s
within() {
	for _ in $(seq 150); do eval "$1" && return; sleep 0.2; done
	return 1
}
logged() { grep -qs "$1" "$app"/Logs/*.log; }
start() {
	rm -rf "$app/Logs"
	(cd "$app" && HOME=$home MONO_IOMAP=all exec mono Launcher.exe) & pid=$!
}
# the visible windows titled $box
boxes() {
	for w in $(xdotool search --onlyvisible --name ""); do [ "$(xdotool getwindowname $w)" = "$box" ] && echo $w; done
}
# presses Enter on the message box titled $1 once it shows, until it has gone
dismiss() {
	box=$1
	within '[ -n "$(boxes)" ]' && within '[ -z "$(boxes)" ] || { xdotool windowfocus $(boxes | head -1) key Return; false; }'
}
# waits for the launcher to end by itself; exited is its exit code
finish() {
	within '! kill -0 $pid 2>/dev/null' && wait $pid
	exited=$?
}

python3 stubs/update_server.py $port "$srv" 1 2> "$tmp/server.log" & server=$!
within '(: <> /dev/tcp/127.0.0.1/$port) 2>/dev/null'

start; finish
token=$(printf 'Bravovia.Beauty%s' "$(date +%Y%m%d)" | md5sum | cut -d' ' -f1)
check "update: Beauty gets every served file byte for byte" 'diff -r -x args.txt -x UI "$srv" "$app/Beauty"'
check "update: UpdateFiles/Main holds no files" '[ -z "$(find "$app/UpdateFiles/Main" -type f)" ]'
check "client: BeautyClient got the day's token and the launcher exited" '[ $exited = 0 ] && [ "$(cat "$app/Beauty/args.txt")" = "$token" ]'
check "shortcuts: 美魔方.lnk names Launcher.exe, 美业管家.lnk is gone" 'grep -q Launcher.exe "$home/Desktop/美魔方.lnk" && [ ! -e "$home/Desktop/美业管家.lnk" ]'
check "background: the image that LoginBg names was asked for" 'grep -q "GET /bg.png " "$tmp/server.log"'
check "UI cache: a newer UIVersion clears Beauty/UI and is saved" '[ ! -e "$app/Beauty/UI" ] && grep -q "\"UIVersion\": \"1\"" "$app/config.json"'

echo two > "$srv/a.txt"
mkdir "$app/Beauty/UI" && touch "$app/Beauty/UI/cache.html"
start; finish
check "update: a changed file alone is downloaded again" '[ "$(cat "$app"/Logs/*.log | grep -c 下载需要更新的文件)" = 1 ] && logged "下载需要更新的文件.*a\.txt" && cmp -s "$srv/a.txt" "$app/Beauty/a.txt"'
check "UI cache: an equal UIVersion leaves Beauty/UI alone" '[ -e "$app/Beauty/UI/cache.html" ]'

echo three > "$srv/a.txt"
echo new > "$srv/Skin/main.css"
rm "$app/Beauty/args.txt"
mkdir "$app/UpdateFiles/Main/a.txt"
start; dismiss 提醒; finish
check "failure: a failed download stops the update, moves nothing and starts no client" '[ $exited = 0 ] && [ "$(cat "$app/Beauty/Skin/main.css")" = css ] && [ ! -e "$app/Beauty/args.txt" ]'

rmdir "$app/UpdateFiles/Main/a.txt"
rm "$app/Beauty/a.txt" && mkdir -p "$app/Beauty/a.txt/old"
start; dismiss 错误信息; finish
check "failure: a file that can't be moved into Beauty starts no client" '[ $exited = 0 ] && [ ! -e "$app/Beauty/args.txt" ]'

kill $server; wait $server
start
check "failure: with no server the log gets 升级失败" 'within "logged 升级失败"'
kill $pid

echo "$passed passed, $failed failed"
[ $failed = 0 ]
