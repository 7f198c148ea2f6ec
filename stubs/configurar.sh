#!/bin/bash
# Apunta los nombres del servidor del lanzador a esta maquina (127.0.0.1) y hace confiable, para
# Mono, un certificado propio para ambos. No cambia ninguna linea del lanzador. Necesita root.
set -e
cd "$(dirname "$0")"
mkdir -p local
grep -qx "127.0.0.1 launcher.example game.launcher.example" /etc/hosts \
    || echo "127.0.0.1 launcher.example game.launcher.example" >> /etc/hosts
if [ ! -f local/servidor.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=launcher.example" \
        -addext "subjectAltName=DNS:launcher.example,DNS:game.launcher.example" \
        -keyout local/servidor.key -out local/servidor.crt 2>/dev/null
fi
# update-ca-certificates lo pasa tambien al almacen de Mono (ca-certificates-mono)
if ! cmp -s local/servidor.crt /usr/local/share/ca-certificates/launcher-example.crt; then
    cp local/servidor.crt /usr/local/share/ca-certificates/launcher-example.crt
    update-ca-certificates >/dev/null
fi
