#!/usr/bin/env bash
# Starts the site on 127.0.0.1:PORT (default 8080): fastcgi-mono-server4 with the site root src/,
# behind nginx. Runs in the foreground; both servers end together.
set -eu
port="${1:-8080}"
here="$(cd "$(dirname "$0")" && pwd)"
run="$(mktemp -d)"
sed -e "s|@PORT@|$port|g; s|@RUN@|$run|g; s|@SITE@|$here/src|g" "$here/nginx.conf" > "$run/nginx.conf"
export MONO_IOMAP=all
fastcgi-mono-server4 --applications=/:"$here/src" --socket=unix --filename="$run/fastcgi.sock" &
fastcgi=$!
nginx -e stderr -p "$run" -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $fastcgi $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
wait -n
