# Sourced by start.sh and test.sh: an X display when there is none, the build, pwsh when missing,
# stubs/ on PATH, wait_for, and a local download server at $url serving $tmp/www, with stubs/aa.exe zipped as latest.zip.
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a "$0" "$@"
cd "$(dirname "${BASH_SOURCE[0]}")" || exit 1
root=$PWD
dotnet build -o bin/Setup -nologo -v q >&2 || exit 1
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools >&2 || exit 1
export PATH="$root/stubs:$root/.tools:$PATH"
tmp=$(mktemp -d)
mkdir "$tmp/www" "$tmp/work"
zip -qj "$tmp/www/latest.zip" stubs/aa.exe
python3 -u -m http.server 0 --bind 127.0.0.1 --directory "$tmp/www" > "$tmp/server.log" 2>&1 &
server=$!
trap 'kill $server; rm -rf "$tmp"' EXIT
wait_for() { timeout 10 sh -c "until $1; do sleep 0.1; done"; }
wait_for "grep -q 'port [0-9]' '$tmp/server.log'"
url=http://127.0.0.1:$(grep -o 'port [0-9]*' "$tmp/server.log" | cut -c6-)
