#!/usr/bin/env bash
# Sostituto del server degli aggiornamenti: serve CARTELLA in HTTPS su questa macchina col nome di
# PoliticaAggiornamenti.IndirizzoServer (aggiornamenti.example → 127.0.0.1 in /etc/hosts), con un certificato fatto
# fatto al primo avvio e reso fidato nell'archivio di Mono. Da root (porta 443). Uso: servi.sh CARTELLA
set -euo pipefail
cartella=$(cd "$1" && pwd)
nome=aggiornamenti.example
grep -q " $nome\$" /etc/hosts || echo "127.0.0.1 $nome" >> /etc/hosts
# Un solo certificato per macchina: due con lo stesso nome nell'archivio di Mono non si verificano più.
cert="${XDG_CONFIG_HOME:-$HOME/.config}/dorlatec-aggiornamenti"
if [ ! -f "$cert/cert.pem" ]; then
    mkdir -p "$cert"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$nome" -addext "subjectAltName=DNS:$nome" \
        -addext "basicConstraints=critical,CA:TRUE" -keyout "$cert/chiave.pem" -out "$cert/cert.pem" 2>/dev/null
    cert-sync --quiet --user "$cert/cert.pem"
fi
exec python3 - "$cartella" "$cert" <<'FINE'
import functools, http.server, ssl, sys
cartella, cert = sys.argv[1], sys.argv[2]
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443),
    functools.partial(http.server.SimpleHTTPRequestHandler, directory=cartella))
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert + "/cert.pem", cert + "/chiave.pem")
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
FINE
