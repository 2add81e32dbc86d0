#!/usr/bin/env bash
# Builds the program, starts its own Xvfb and runs the real executable as a user would.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q || exit 1
exe=bin/Release/net48/PelnotecTsPlayer.exe
work=$(mktemp -d)
Xvfb -displayfd 3 -screen 0 1280x800x24 3>"$work/display" 2>/dev/null &
xvfb=$!
trap 'kill $xvfb; rm -rf "$work"' EXIT
for _ in $(seq 100); do
    [ -s "$work/display" ] && break
    sleep 0.1
done
export DISPLAY=:$(cat "$work/display")
ffmpeg -loglevel error -f lavfi -i testsrc=duration=2:size=320x240:rate=25 "$work/clip one.ts" || exit 1
: > "$work/empty.ts"
passed=0
failed=0

check()
{
    if "${@:2}"
    then
        passed=$((passed + 1))
        echo "ok: $1"
    else
        failed=$((failed + 1))
        echo "FAILED: $1"
    fi
}

self_test()
{
    local output
    output=$(mono "$exe" --self-test) && [ "$output" = SELF_TEST_OK ]
}

plays()
{
    timeout 30 mono "$exe" "$work/clip one.ts" &
    local pid=$!
    timeout 30 xdotool search --sync --name '^clip one\.ts$' >/dev/null
    local shown=$?
    wait $pid && [ $shown = 0 ]
}

# Runs the program on $1 with the environment assignments that follow: a message box must
# appear, Return must close it, and the exit code must be 1.
refused()
{
    env "${@:2}" timeout 30 mono "$exe" "$1" &
    local pid=$!
    # xdotool's search does not match the Chinese title, so the box is found by its OK button.
    timeout 30 xdotool search --sync --onlyvisible --name '^OK$' >/dev/null && xdotool key Return
    local shown=$?
    wait $pid
    [ $? = 1 ] && [ $shown = 0 ]
}

check "--self-test prints SELF_TEST_OK" self_test
check "a clip plays in a window named after it and exits 0" plays
check "an empty recording is refused in a message box" refused "$work/empty.ts"
check "ffplay failing is shown in a message box" refused "$work/clip one.ts" SDL_VIDEODRIVER=nosuchdriver
echo "$passed passed, $failed failed"
[ $failed = 0 ]
