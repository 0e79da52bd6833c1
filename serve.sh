#!/usr/bin/env bash
# Builds the site and serves it in the foreground on http://127.0.0.1:8080/, with the pay platform's stand-in
# (stubs/pay) on http://127.0.0.1:8081/: a fastcgi-mono-server4 for each, behind one nginx.
set -eu
cd "$(dirname "$0")"
xbuild /nologo /verbosity:quiet src/MyPayPage.csproj
mkdir -p run
trap 'kill $(jobs -p) 2>/dev/null' EXIT
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
fastcgi-mono-server4 /applications=/:"$PWD/stubs/pay" /socket=tcp:127.0.0.1:9001 &
nginx -p "$PWD/" -c nginx.conf
