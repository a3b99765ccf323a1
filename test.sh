#!/usr/bin/env bash
# Builds, then drives Setup.exe as a user runs it against the local stand-ins; ends with 'N passed, N failed'.
. "$(dirname "$0")/prepare.sh"
export XDG_DATA_HOME=$tmp/data TMPDIR=$tmp/tmp
data=$XDG_DATA_HOME/ArtAnalytics
mkdir "$TMPDIR"
echo x > "$tmp/readme.txt" && zip -qj "$tmp/www/no-exe.zip" "$tmp/readme.txt"

run() {  # starts Setup.exe, over an install folder holding old.txt, against the download $1
    rm -rf "$data" && mkdir -p "$data" && echo old > "$data/old.txt"
    (cd "$tmp/work" && AA_SETUP_URL=$url/$1 timeout 60 mono "$root/bin/Setup/Setup.exe") &
    setup=$!
}

answer_error() {  # the error box appears, Return answers it, and Setup.exe exits
    timeout 60 xdotool search --sync --name '^Art-Analytics$' > /dev/null && xdotool key Return && wait $setup
}

test_install_and_launch() {
    cp "$(command -v sleep)" "$tmp/aa" && { "$tmp/aa" 30 & aa=$!; } && wait_for 'pgrep -x aa > /dev/null' &&
    run latest.zip && wait $setup && wait_for "[ -e '$data/aa.ran' ]" &&
    ! wait $aa && [ ! -e "$data/old.txt" ] && [ -x "$data/aa.exe" ] && [ ! -e "$TMPDIR/aa_setup_dl.zip" ]
}

test_zip_without_exe() {
    run no-exe.zip && answer_error && [ ! -e "$data/aa.ran" ]
}

test_failed_download() {
    run missing.zip && answer_error && [ "$(ls "$data")" = old.txt ]
}

passed=0 failed=0
for t in test_install_and_launch test_zip_without_exe test_failed_download; do
    if $t; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $t"; fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
