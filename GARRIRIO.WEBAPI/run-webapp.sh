#!/bin/sh
# Runs the web app as IIS would host it: fastcgi-mono-server4 (Mono's ASP.NET) behind nginx, on localhost:8080.
cd "$(dirname "$0")"
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9001 &
trap 'kill $!' EXIT
nginx -p "$PWD" -c nginx.conf
