#!/usr/bin/env bash
# Arranca los sustitutos de este equipo (web del servidor y cabezas, servicios de sesión, Discord;
# el juego y el navegador los arranca el launcher) y el launcher apuntado a ellos.
set -eu
raiz=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$raiz/EvsaVel.slnx" -v q -nologo

export EVSAVEL_ORIGEN=http://127.0.0.1:5080/pack/
export EVSAVEL_CABEZAS=http://127.0.0.1:5080/
export EVSAVEL_SESION=http://127.0.0.1:5081/
export EVSAVEL_JAVA="$raiz/stubs/Juego/java"
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-$(mktemp -d)}"
export PATH="$raiz/stubs/navegador:$PATH"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --no-build --project "$raiz/stubs/ServidorWeb" &
dotnet run --no-build --project "$raiz/stubs/ServiciosSesion" &
dotnet run --no-build --project "$raiz/stubs/Discord" &
sleep 3

if [ -n "${DISPLAY:-}" ]; then
  dotnet run --no-build --project "$raiz/EvsaVel.Escritorio"
else
  xvfb-run -a -s "-screen 0 1280x900x24" dotnet run --no-build --project "$raiz/EvsaVel.Escritorio"
fi
