#!/usr/bin/env bash
# Runs a command with stubs/msi on PATH and stubs/site (https://player-site.example/), with the setup's build, served
# from a copy in $SITE on 127.0.0.1:443 with a certificate that Mono and chromium trust. Needs root.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
export SITE=$(mktemp -d) PATH="$stubs/msi:$PATH"
cp -r "$stubs/site/." "$SITE"
cp "$stubs"/../src/Setup/bin/*/net48/SoulStar-Music-Setup.exe "$SITE/windows/" 2>/dev/null || true
grep -q ' player-site.example$' /etc/hosts || echo '127.0.0.1 player-site.example' >> /etc/hosts
cert=~/.player-site.example
[ -f "$cert.pem" ] || { openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=player-site.example \
  -addext subjectAltName=DNS:player-site.example -keyout "$cert.key" -out "$cert.pem" 2>/dev/null && cert-sync --quiet --user "$cert.pem"; }
spki=$(openssl x509 -in "$cert.pem" -pubkey -noout | openssl pkey -pubin -outform der | openssl dgst -sha256 -binary | base64)
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--ignore-certificate-errors-spki-list=$spki $([ "$(id -u)" = 0 ] && echo --no-sandbox)"
python3 -c 'import functools, http.server as h, ssl, sys
server = h.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(h.SimpleHTTPRequestHandler, directory=sys.argv[1]))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); context.load_cert_chain(sys.argv[2] + ".pem", sys.argv[2] + ".key")
server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False); server.serve_forever()' "$SITE" "$cert" 2>/dev/null &
trap 'kill $!' EXIT
"$@"
