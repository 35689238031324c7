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
    CENTRAL_CERT="$CERT" nohup node "$AQUI/central/servidor.js" >"$ESTADO/central.log" 2>&1 &
    for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
fi

# --- run the command ----------------------------------------------------------------------
[ $# -gt 0 ] || exit 0
if [ -z "$DISPLAY" ] && [ "$1" != "xvfb-run" ]; then
    exec xvfb-run -a "$@"
fi
exec "$@"
