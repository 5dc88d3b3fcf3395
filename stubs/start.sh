#!/usr/bin/env bash
# Starts the program under Mono with the stand-ins of README: the portal (stubs/portal, on port
# 8443, from stubs/portal/data.json) and the update and licence server (stubs/update-server, on
# port 8080, serving the stand-in Update.exe). Chromium is kept off the proxy that Mono uses. Run it inside a display (xvfb-run -a where none).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/CongGDBHYT_V2.csproj" -c Release
dotnet build "$root/stubs/Update/Update.csproj" -c Release -o "$root/stubs/Update/bin/served"
python3 "$root/stubs/portal/server.py" "$root/stubs/portal/data.json" 8443 &
# The update server answers https with a certificate made here once and added to Mono's trust store.
tls="$root/stubs/update-server/bin"
if [ ! -f "$tls/cert.pem" ]; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=update-server.example" \
    -addext "subjectAltName=DNS:update-server.example" -keyout "$tls/key.pem" -out "$tls/cert.pem"
  cert-sync --user "$tls/cert.pem"
fi
python3 "$root/stubs/update-server/server.py" "$root/stubs/Update/bin/served" 8080 "$tls/cert.pem" "$tls/key.pem" &
trap 'kill $(jobs -p)' EXIT
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--host-resolver-rules=MAP gdbhyt.baohiemxahoi.gov.vn 127.0.0.1:8443 --ignore-certificate-errors --no-proxy-server"
export http_proxy=http://127.0.0.1:8080
cd "$root/bin/Release/net48"
MONO_IOMAP=all mono CongGDBHYT_V2.exe
