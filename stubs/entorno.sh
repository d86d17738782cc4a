#!/usr/bin/env bash
# Prepara lo que el programa necesita en esta máquina y corre el comando que se le pase:
#   bash stubs/entorno.sh dotnet test Program.sln
# Instala lo que falte (mono-complete, xvfb, postgresql), levanta un PostgreSQL propio en
# 127.0.0.1 y un puerto libre (el sustituto de SQL Server, con el inicio de sesión "sa"), el
# SQL Server Browser sustituto que lo anuncia como la instancia SQLEXPRESS, el servidor de licencias
# sustituto (rechaza todo), los servicios del SAT sustitutos (con su carpeta de datos en
# XMLAUDITOR_SAT_DATOS), Xvfb si no hay pantalla, y al terminar detiene todo lo que levantó.
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
[ "$(id -u)" = 0 ] && sudo="" || sudo="sudo"

faltan=()
command -v mono >/dev/null 2>&1 || faltan+=(mono-complete)
command -v Xvfb >/dev/null 2>&1 || faltan+=(xvfb)
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || faltan+=(postgresql)
if [ ${#faltan[@]} -gt 0 ]; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${faltan[@]}" >/dev/null
fi
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

libre() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

datos=$(mktemp -d /tmp/sqlsustituto.XXXXXX)
como=()
if [ "$(id -u)" = 0 ]; then
  # PostgreSQL no corre como root: corre como el usuario postgres.
  chown postgres "$datos"
  como=(su postgres -s /bin/sh -c)
else
  como=(sh -c)
fi
puerto=$(libre)
xvfb_pid=""
licencias_pid=""
sat_pid=""
navegador_pid=""
terminar() {
  [ -n "$navegador_pid" ] && kill "$navegador_pid" 2>/dev/null || true
  "${como[@]}" "$pgbin/pg_ctl -D '$datos/pg' -m fast stop" >/dev/null 2>&1 || true
  [ -n "$xvfb_pid" ] && kill "$xvfb_pid" 2>/dev/null || true
  [ -n "$licencias_pid" ] && kill "$licencias_pid" 2>/dev/null || true
  [ -n "$sat_pid" ] && kill "$sat_pid" 2>/dev/null || true
  rm -rf "$datos"
}
trap terminar EXIT

"${como[@]}" "$pgbin/initdb -D '$datos/pg' -A trust -U postgres -E UTF8 --locale=C.UTF-8" >/dev/null
"${como[@]}" "$pgbin/pg_ctl -D '$datos/pg' -l '$datos/pg.log' -w -o \"-p $puerto -k '$datos' -c listen_addresses=127.0.0.1 -c max_connections=300\" start" >/dev/null
psql -h 127.0.0.1 -p "$puerto" -U postgres -d postgres -qc "CREATE ROLE sa SUPERUSER LOGIN PASSWORD 'sa'" >/dev/null

if [ -z "${DISPLAY:-}" ]; then
  pantalla=99
  while [ -e "/tmp/.X$pantalla-lock" ]; do pantalla=$((pantalla + 1)); done
  Xvfb ":$pantalla" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb_pid=$!
  export DISPLAY=":$pantalla"
fi

dotnet build "$raiz/stubs/ServidorLicencias/ServidorLicencias.csproj" -nologo -v q >/dev/null
dotnet build "$raiz/stubs/NavegadorSql/NavegadorSql.csproj" -nologo -v q >/dev/null
dotnet build "$raiz/stubs/ServidorSat/ServidorSat.csproj" -nologo -v q >/dev/null
# La instancia SQLEXPRESS de este equipo, como la anuncia SQL Server Browser (UDP 1434).
mono "$raiz/stubs/NavegadorSql/bin/Debug/net48/NavegadorSql.exe" SQLEXPRESS "$puerto" >"$datos/navegador.log" 2>&1 &
navegador_pid=$!
puerto_licencias=$(libre)
mono "$raiz/stubs/ServidorLicencias/bin/Debug/net48/ServidorLicencias.exe" "$puerto_licencias" >"$datos/licencias.log" 2>&1 &
licencias_pid=$!
for _ in $(seq 100); do grep -q "127.0.0.1" "$datos/licencias.log" 2>/dev/null && break; sleep 0.2; done
export XMLAUDITOR_LICENCIAS="http://127.0.0.1:$puerto_licencias/api/v1/"

# Los servicios del SAT: responden con lo que haya en su carpeta de datos (XML, cancelados.txt, el
# CSV del 69-B, certificados/, ajustes.txt; ver stubs/ServidorSat/Datos.cs), que las pruebas llenan.
puerto_sat=$(libre)
export XMLAUDITOR_SAT_DATOS="$datos/sat"
mkdir -p "$XMLAUDITOR_SAT_DATOS"
mono "$raiz/stubs/ServidorSat/bin/Debug/net48/ServidorSat.exe" "$puerto_sat" "$XMLAUDITOR_SAT_DATOS" >"$datos/sat.log" 2>&1 &
sat_pid=$!
for _ in $(seq 100); do grep -q "127.0.0.1" "$datos/sat.log" 2>/dev/null && break; sleep 0.2; done
export XMLAUDITOR_SAT_DESCARGA="http://127.0.0.1:$puerto_sat/" XMLAUDITOR_SAT_ESTATUS="http://127.0.0.1:$puerto_sat/" \
  XMLAUDITOR_SAT_69B="http://127.0.0.1:$puerto_sat/" XMLAUDITOR_SAT_CERTIFICADOS="http://127.0.0.1:$puerto_sat/"

# "127.0.0.1,puerto" es el servidor SQL que las pruebas y el ejemplo usan, con el inicio "sa".
export SQL_SERVIDOR="127.0.0.1,$puerto" PGPORT="$puerto" MONO_IOMAP=all
cd "$raiz"
set +e
"$@"
rc=$?
exit $rc
