#!/usr/bin/env bash
# Stand-in for the LanviRel update service (a game's server, not rebuilt here): a plain static
# HTTPS file server on 127.0.0.1:443 serving stubs/site (stubs/publish.py fills it); its
# requests are logged to stubs/update-service.log.
# It makes a throwaway CA and a certificate for the update host compiled into the launcher,
# trusts that CA for Mono, and points that host name at 127.0.0.1 in /etc/hosts. The
# launcher's endpoints and policies stay as compiled. Needs root, openssl and Mono's cert-sync.
#   update-service.sh                 serve until stopped
#   update-service.sh COMMAND...      serve while COMMAND runs, then stop; exits with its status
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
site="$here/site"
certs="$here/.certs"
host=$(grep -o 'const string ManifestUrl = "https://[^/"]*' "$here/../LanviRel.Updater/src/UpdateTransaction.cs" | cut -d/ -f3)
mkdir -p "$site" "$certs"

if [ ! -f "$certs/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=LanviRel stand-in CA $(date +%s%N)" \
    -addext basicConstraints=critical,CA:TRUE -keyout "$certs/ca.key" -out "$certs/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:%s\n' "$host" > "$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.pem" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 30 -extfile "$certs/server.ext" -out "$certs/server.pem" 2>/dev/null
fi
# Every start trusts this checkout's CA again: cert-sync replaces what it synced before.
cert-sync --quiet --user "$certs/ca.pem"
grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts

python3 -c '
import functools, http.server, ssl, sys
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
' "$site" "$certs/server.pem" "$certs/server.key" 2>>"$here/update-service.log" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do
  (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null && break
  kill -0 $server 2>/dev/null || { echo "update-service: the server did not start" >&2; exit 1; }
  sleep 0.2
done
kill -0 $server 2>/dev/null || { echo "update-service: the server stopped; see $here/update-service.log" >&2; exit 1; }
echo "update-service: serving $site as https://$host/ (pid $server)"

if [ $# -eq 0 ]; then
  wait $server
else
  status=0
  "$@" || status=$?
  exit $status
fi
