#!/usr/bin/env bash
# Builds the payment site and serves it on http://127.0.0.1:$SITE_PORT/ (8080 by default):
# fastcgi-mono-server4 behind nginx, and the stand-in of the back-end services (stubs/ServiceStub) on
# the port that Web.config's WebApiBaseUri names. Ctrl-C (or SIGTERM) stops every process it started.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
SITE_PORT=${SITE_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9001}
RUN=$ROOT/.run
STUB_URL=$(sed -n 's|.*key="WebApiBaseUri" value="\(http://127.0.0.1:[0-9]*\)/.*|\1|p' src/Web.config)

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
command -v nginx >/dev/null || missing+=(nginx)
if [ ${#missing[@]} -gt 0 ]; then
  SUDO=$([ "$(id -u)" = 0 ] || echo sudo)
  $SUDO apt-get update
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y "${missing[@]}"
fi

dotnet build src/CydaVio.Applications.Payment.Web.csproj -nologo -v q
dotnet build stubs/ServiceStub/ServiceStub.csproj -nologo -v q

mkdir -p "$RUN/tmp" "$ROOT/src/App_Data/logs"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/tmp/body;
    fastcgi_temp_path $RUN/tmp/fastcgi;
    proxy_temp_path $RUN/tmp/proxy;
    uwsgi_temp_path $RUN/tmp/uwsgi;
    scgi_temp_path $RUN/tmp/scgi;
    server {
        listen 127.0.0.1:$SITE_PORT;
        root $ROOT/src;
        location / {
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap 'stop; exit 0' INT TERM

(cd stubs/ServiceStub && exec dotnet bin/Debug/net10.0/ServiceStub.dll --urls "$STUB_URL") > "$RUN/stub.log" 2>&1 &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
pids+=($!)
nginx -e "$RUN/nginx-error.log" -p "$RUN" -c "$RUN/nginx.conf" &
pids+=($!)
echo "Payment site: http://127.0.0.1:$SITE_PORT/, back-end stand-in: $STUB_URL (Ctrl-C stops them)"
wait
