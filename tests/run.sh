#!/usr/bin/env bash
# Builds DeskTop and the launcher stand-in, then runs the self-test, the GUI smoke and the job runs
# (apply, diagnose, restriction marker) on a copy of the built program, under Xvfb at 1920x1080.
cd "$(dirname "$0")/.." || exit 1
dotnet build DeskTop.csproj -nologo -v:q || exit 1
work=$(mktemp -d)
passed=0 failed=0
x() { xvfb-run -a -s "-screen 0 1920x1080x24" "$@"; }
check() { if "${@:2}"; then passed=$((passed+1)); printf '\nPASS %s\n' "$1"; else failed=$((failed+1)); printf '\nFAIL %s\n' "$1"; fi; }
self_test() { x mono out/ETC/DeskTop/DeskTop.exe --self-test "$work/self-test"; local rc=$?; cat "$work/self-test/test-results.txt"; return $rc; }
gui_smoke() { x mono out/ETC/DeskTop/DeskTop.exe --gui-smoke "$work/gui"; cat "$work/gui/gui-result.txt"; sed '1s/^\xEF\xBB\xBF//' "$work/gui/gui-result.txt" | head -1 | grep -q '^PASS'; }
# One 1920x1080 PNG (made by the smoke run) in the copy's standalone image folder.
copy() { cp -r out/ETC/DeskTop "$work/DeskTop" && mkdir -p "$work/DeskTop/Assets/Images/1920x1080" && cp "$work/gui/Product/Assets/Images/1920x1080/샘플-1.png" "$work/DeskTop/Assets/Images/1920x1080/"; }
apply() { copy && x mono "$work/DeskTop/DeskTop.exe" --standalone --report "$work/apply.txt" && cat "$work/apply.txt" && grep -q '적용 1대' "$work/apply.txt"; }
diagnose() { x mono "$work/DeskTop/DeskTop.exe" --standalone --diagnose --report "$work/diagnose.txt" && cat "$work/diagnose.txt" && grep -q '샘플-1.png' "$work/diagnose.txt"; }
# On Linux the marker path S:\SuperFlag.exe is one file name in the working directory.
blocked() { (cd "$work" && touch 'S:\SuperFlag.exe' && mono DeskTop/DeskTop.exe --standalone --report blocked.txt; [ $? -eq 2 ]) && grep -q '거절' "$work/blocked.txt"; }
check "self-test" self_test
check "gui smoke" gui_smoke
check "apply run" apply
check "diagnose run" diagnose
check "restriction marker refuses with exit 2" blocked
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
