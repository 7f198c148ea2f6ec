#!/bin/bash
# Arranca el lanzador contra los stand-ins: servidor.py (servidor web y de estadisticas) y
# Client/ (el cliente del juego). Los argumentos pasan al lanzador (p. ej. "elegir").
# La carpeta del juego, stubs/local/partida, empieza vacia salvo con MANTENER=1.
set -e
cd "$(dirname "$0")/.."
exe=bin/Debug/net48/Lanzador.exe
cliente=stubs/Client/bin/Debug/net48/Client.exe
if [ ! -f $exe ] || [ -n "$(find src recursos Lanzador.csproj -newer $exe)" ]; then dotnet build Lanzador.csproj; fi
if [ ! -f $cliente ] || [ -n "$(find stubs/Client -name '*.cs' -newer $cliente)" ]; then dotnet build stubs/Client/Client.csproj; fi
bash stubs/configurar.sh
cp $cliente stubs/juego/archivos/Client.exe

python3 stubs/servidor.py stubs/local/servidor.crt stubs/local/servidor.key &
servidor=$!
trap 'kill $servidor ${xvfb:-}' EXIT
sleep 1

partida=$PWD/stubs/local/partida
[ -n "$MANTENER" ] || rm -rf "$partida"
mkdir -p "$partida"
cp $exe "$partida/"
if [ -z "$DISPLAY" ]; then
    Xvfb :57 -screen 0 1920x1080x24 & xvfb=$!
    export DISPLAY=:57
    sleep 1
fi
cd "$partida"
MONO_IOMAP=all mono "$partida/Lanzador.exe" "$@" || true
# al actualizarse, el lanzador se reinicia en otro proceso: esperar tambien a ese
while pgrep -f "$partida/Lanzador.exe" >/dev/null; do sleep 1; done
