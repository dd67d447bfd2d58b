#!/bin/bash
# Builds the launcher and runs the built Welvalia.exe under Mono in temporary package folders, as a
# player's machine would. Dialogs show under Xvfb when there is no display; xdotool presses OK.
set -u
cd "$(dirname "$0")/.."
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0"
dotnet build -c Release -nologo -v q || exit 1
T=$(mktemp -d)
trap 'rm -rf "$T"' EXIT
export LOCALAPPDATA=$T/local
DATA="$LOCALAPPDATA/Welvalia Alpha"
ENGINE=engine/Godot_v4.7.2-stable_win64.exe
passed=0 failed=0

check() {
    if [ "$2" = "$3" ]; then passed=$((passed + 1)); echo "ok   $1"
    else failed=$((failed + 1)); printf 'FAIL %s\n  got:  %s\n  want: %s\n' "$1" "$2" "$3"; fi
}

# A package folder as the player unzipped it: the program beside the stand-ins.
pack() {
    rm -rf "$1" && mkdir -p "$1" && cp bin/Release/net48/Welvalia.exe "$1" && cp -r stubs/. "$1"
}

# Plan mode: prints the plan the launcher wrote and its exit code.
plan() {
    rm -f "$T/plan"
    WELVALIA_EXE_PLAN=$T/plan mono "$1/Welvalia.exe"
    local rc=$?
    echo "$(cat "$T/plan") $rc"
}

# Without plan mode: presses OK on the dialog until the launcher exits; prints whether a dialog
# showed and the exit code.
dialog() {
    mono "$1/Welvalia.exe" & local p=$! shown=no w
    for i in $(seq 100); do
        kill -0 $p 2>/dev/null || break
        w=$(xdotool search --name '^Welvalia$' 2>/dev/null | head -1)
        [ -n "$w" ] && shown=yes && xdotool windowfocus "$w" key Return 2>/dev/null
        sleep 0.2
    done
    kill $p 2>/dev/null
    wait $p
    echo "$shown $?"
}

P=$T/package
pack "$P" && rm "$P/$ENGINE"
check "missing engine, plan" "$(plan "$P")" '{"result":"missing"} 1'
check "missing engine, dialog" "$(dialog "$P")" "yes 1"
pack "$P" && rm "$P/launcher/project.godot"
check "missing launcher project, plan" "$(plan "$P")" '{"result":"missing"} 1'

pack "$P"
BUNDLED='{"result":"start","engine":"'"$P/$ENGINE"'","arguments":"--path \"'"$P"'/launcher\" -- \"--package='"$P"'\"","launcher":"bundled"} 0'
check "bundled launcher" "$(plan "$P")" "$BUNDLED"

for id in 1.2-b ../x Abc a..b 9.9; do mkdir -p "$DATA/launcher/$id"; done
for id in 1.2-b ../x Abc a..b; do touch "$DATA/launcher/$id/project.godot"; done
echo 1.2-b > "$DATA/launcher-current.txt"
check "newer launcher from an update" "$(plan "$P")" \
    '{"result":"start","engine":"'"$P/$ENGINE"'","arguments":"--path \"'"$DATA"'/launcher/1.2-b\" -- \"--package='"$P"'\"","launcher":"1.2-b"} 0'
for record in ../x Abc a..b '\n1.2-b' 9.9; do
    printf '%b\n' "$record" > "$DATA/launcher-current.txt"
    check "record $record falls back to bundled" "$(plan "$P")" "$BUNDLED"
done
rm "$DATA/launcher-current.txt"

(cd / && mono "$P/Welvalia.exe" > "$T/engine.out"; echo $? > "$T/rc")
for i in $(seq 50); do [ -s "$T/engine.out" ] && break; sleep 0.1; done
check "real start" "$(cat "$T/rc" "$T/engine.out")" "0
engine: --path $P/launcher -- --package=$P (in $P)"

chmod -x "$P/$ENGINE"
check "engine that can't start" "$(dialog "$P")" "yes 2"

# The folder name holds a backslash before a quote and ends with a backslash.
Q=$T/'a\"b\'
pack "$Q"
check "quoting" "$(plan "$Q")" \
    '{"result":"start","engine":"'"$T"'/a\\\"b\\/'"$ENGINE"'","arguments":"--path \"'"$T"'/a\\\\\\\"b\\/launcher\" -- \"--package='"$T"'/a\\\\\\\"b\\\\\"","launcher":"bundled"} 0'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
