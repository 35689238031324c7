#!/usr/bin/env bash
# The stand-in environment: prepares and starts, idempotently, what the programs and tests need
# on a Debian machine (packages, hosts and certificate for the central server's placeholder
# hosts, the central server stand-in, MariaDB, the Windows program stand-ins on PATH), then
# runs the command it is given, under Xvfb when there is no display.
#   stubs/entorno.sh COMMAND [ARGS...]
set -e
AQUI=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
RAIZ=$(dirname "$AQUI")
ESTADO=${EVVODEX_ESTADO:-/tmp/evvodex-entorno}
mkdir -p "$ESTADO"

# Starts a server in the background, its output in the file given, without this script's
# descriptors (a caller's flock lock among them).
suelto() {
    local salida=$1; shift
    (for f in /proc/$BASHPID/fd/*; do n=${f##*/}; [ "$n" -gt 2 ] && eval "exec $n>&-"; done
     exec nohup "$@") </dev/null >"$salida" 2>&1 &
}

# --- packages -------------------------------------------------------------------------------
faltan=()
for p in mono-complete xvfb xauth libgdiplus openssl ca-certificates gcc; do
    dpkg -s "$p" >/dev/null 2>&1 || faltan+=("$p")
done
if [ ${#faltan[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${faltan[@]}"
fi
command -v node >/dev/null || { apt-get install -y nodejs; }

# --- Windows programs the code launches (wmic.exe, ...) --------------------------------------
chmod +x "$AQUI"/bin/* 2>/dev/null || true
export PATH="$AQUI/bin:$PATH"

# --- the spooler stand-in's folder (stubs/winspool): one file per printer ----------------------
mkdir -p "${WINSPOOL_COLA:-/tmp/winspool}"

# --- fingerprint reader stand-in (stubs/DPFP): a folder; each file dropped in it is one touch -
export DPFP_LECTOR=${DPFP_LECTOR:-/tmp/dpfp-lector}
mkdir -p "$DPFP_LECTOR"

# --- placeholder hosts of the central server, its CA and certificate -------------------------
HOSTS="servidor.example central.example caja.example api.caja.example servidor-caja.example descargas.example respaldo.example"
for h in $HOSTS; do
    grep -qE "^127\.0\.0\.1[[:space:]].*[[:space:]]$h([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
CERT="$ESTADO/cert"
if [ ! -f "$CERT/servidor.crt" ]; then
    mkdir -p "$CERT"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Evvodex stand-in CA" \
        -keyout "$CERT/ca.key" -out "$CERT/ca.crt" 2>/dev/null
    san=$(for h in $HOSTS localhost; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1
    openssl req -newkey rsa:2048 -nodes -subj "/CN=servidor.example" \
        -keyout "$CERT/servidor.key" -out "$CERT/servidor.csr" 2>/dev/null
    printf 'subjectAltName=%s\n' "$san" > "$CERT/ext.cnf"
    openssl x509 -req -in "$CERT/servidor.csr" -CA "$CERT/ca.crt" -CAkey "$CERT/ca.key" \
        -CAcreateserial -days 3650 -extfile "$CERT/ext.cnf" -out "$CERT/servidor.crt" 2>/dev/null
fi
if ! cmp -s "$CERT/ca.crt" /usr/local/share/ca-certificates/evvodex-stand-in.crt; then
    cp "$CERT/ca.crt" /usr/local/share/ca-certificates/evvodex-stand-in.crt
    update-ca-certificates >/dev/null 2>&1 || true
    # Mono's own store: update-ca-certificates fills it through its hook; sync once more to be sure.
    cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi

# --- the central server stand-in (https on 127.0.0.1:443) -----------------------------------
export CENTRAL_DATOS=${CENTRAL_DATOS:-$ESTADO/central.json}

if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
    CENTRAL_CERT="$CERT" suelto "$ESTADO/central.log" node "$AQUI/central/servidor.js"
    for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
fi

# --- MariaDB (real, Debian's): root's password over TCP, the POS schema, a sample company -----
# (and xdotool, with which the Configurador's tests use its window)
dpkg -s mariadb-server >/dev/null 2>&1 && dpkg -s mariadb-client >/dev/null 2>&1 && dpkg -s xdotool >/dev/null 2>&1 || {
    apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server mariadb-client xdotool; }
CLAVE_ROOT='<clave-root>'   # EsclavaLocal.CLAVE_ROOT_POR_DEFECTO
sqlroot() { mysql --protocol=TCP -h 127.0.0.1 -P 3306 -u root --password="$CLAVE_ROOT" "$@"; }
if ! sqlroot -e 'select 1' >/dev/null 2>&1; then
    if ! mysqladmin ping >/dev/null 2>&1; then
        mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
        suelto "$ESTADO/mariadb.log" mysqld_safe
        for i in $(seq 1 120); do mysqladmin ping >/dev/null 2>&1 && break; sleep 0.5; done
    fi
    mysql -u root -e "ALTER USER 'root'@'localhost' IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('$CLAVE_ROOT');
        CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY '$CLAVE_ROOT';
        GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION; FLUSH PRIVILEGES;"
fi
sqlroot -e 'CREATE DATABASE IF NOT EXISTS evvodex_ejemplo CHARACTER SET utf8mb4'
sqlroot evvodex_ejemplo < "$RAIZ/Evvodex/src/esquema-pos.sql"
sqlroot evvodex_ejemplo < "$AQUI/mariadb/datos-ejemplo.sql"
# Beside the built Configurador: mysql.exe, and the sample installation's config.json and pos.ini.
for d in "$RAIZ"/Evvodex/src/Configurador/bin/*/net48; do
    [ -d "$d" ] || continue
    ln -sf "$AQUI/bin/mysql.exe" "$d/mysql.exe"
    for f in config.json pos.ini; do [ -e "$d/$f" ] || cp "$AQUI/mariadb/instalacion/$f" "$d/$f"; done
done

# --- Altiro Caja (CyroZo; the tests run it in their own folder): beside the exe, the local POS
# and its scripts (stubs/pos), node/node.exe, and EsclavaLocal's mysql.exe under both names Mono
# needs: the literal backslash name (File.Exists, Process.Start's lookup) and the folders it then
# runs. The backslash name counts in the working folder: start CyroZo from its own folder.
mkdir -p "$RAIZ/Evvodex/src/CyroZo/bin/Debug/net48" "$RAIZ/tests/bin/Debug/net48"
for d in "$RAIZ"/Evvodex/src/CyroZo/bin/*/net48 "$RAIZ"/tests/bin/*/net48; do
    mkdir -p "$d/src" "$d/node" "$d/C:/Program Files/MariaDB 11.8/bin"
    ln -sf "$(command -v node)" "$d/node/node.exe"
    ln -sf "$AQUI/pos/server.js" "$d/src/server.js"
    ln -sf "$AQUI/pos/actualizacion-completa.js" "$d/src/actualizacion-completa.js"
    ln -sf "$AQUI/pos/crear-base-local.js" "$d/src\\crear-base-local.js"
    ln -sf "$AQUI/bin/mysql.exe" "$d/C:/Program Files/MariaDB 11.8/bin/mysql.exe"
    ln -sf "$AQUI/bin/mysql.exe" "$d/C:\\Program Files\\MariaDB 11.8\\bin\\mysql.exe"
done

# --- EVVODEX Servicios (the tray): engine beside the exe, tray area, the scale on a serial line ---
dpkg -s socat >/dev/null 2>&1 || DEBIAN_FRONTEND=noninteractive apt-get install -y socat
mkdir -p "$RAIZ/EvvodexServicios/bin/Debug/net48" "$ESTADO/balanza"
for d in "$RAIZ"/EvvodexServicios/bin/*/net48; do
    mkdir -p "$d/node" && ln -sf "$(command -v node)" "$d/node/node.exe"
    ln -sf "$AQUI/servicios/servicio.js" "$d/servicio.js"
    ln -sf "$AQUI/servicios/nombre-empresa.js" "$d/nombre-empresa.js"
done
# Modem lines for the pty (Mono's SerialPort.Open sets them), then the scale: the weight (kg)
# written in $ESTADO/balanza/plato is what it sends on its port.
[ "$ESTADO/balanza/modem.so" -nt "$AQUI/balanza/modem.c" ] || gcc -shared -fPIC -O2 -o "$ESTADO/balanza/modem.so" "$AQUI/balanza/modem.c" -ldl
case ":$LD_PRELOAD:" in *":$ESTADO/balanza/modem.so:"*) ;; *) export LD_PRELOAD="$ESTADO/balanza/modem.so${LD_PRELOAD:+:$LD_PRELOAD}" ;; esac
BALANZA_PUERTO=${BALANZA_PUERTO:-/dev/ttyUSB-balanza}
[ -w "$(dirname "$BALANZA_PUERTO")" ] || BALANZA_PUERTO=$ESTADO/balanza/ttyUSB0
if ! { [ -f "$ESTADO/balanza/pid" ] && kill -0 "$(cat "$ESTADO/balanza/pid")" 2>/dev/null; }; then
    suelto "$ESTADO/balanza/log" "$AQUI/balanza/balanza.sh" "$BALANZA_PUERTO" "$ESTADO/balanza/plato"
    echo $! > "$ESTADO/balanza/pid"
fi
cmp -s "$AQUI/servicios/consolas.conf" /etc/fonts/conf.d/35-evvodex-consolas.conf \
    || cp "$AQUI/servicios/consolas.conf" /etc/fonts/conf.d/35-evvodex-consolas.conf
case " $* " in *EvvodexServicios.exe*) set -- "$AQUI/servicios/bandeja.sh" "$@" ;; esac

# --- run the command ----------------------------------------------------------------------
[ $# -gt 0 ] || exit 0
if [ -z "$DISPLAY" ] && [ "$1" != "xvfb-run" ]; then
    exec xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" "$@"
fi
exec "$@"
