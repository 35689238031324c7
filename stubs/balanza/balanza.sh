#!/bin/sh
# Stand-in for a scale on a serial line: a pseudo-terminal pair (socat) whose end PUERTO is the
# port the programs open (VisorBalanza), and a writer on the other end that sends, every half
# second, the weight lying on the plate: the number in the file PLATO (kg; empty or missing is 0),
# as "ST,GS,+0001.250kg" CR LF, with US instead of ST while the weight differs from the one before.
# Runs until it is stopped.  stubs/balanza/balanza.sh PUERTO PLATO
puerto=$1 plato=$2
[ -n "$puerto" ] && [ -n "$plato" ] || { echo "uso: balanza.sh PUERTO PLATO" >&2; exit 2; }
command -v socat >/dev/null || { echo "balanza.sh: falta socat" >&2; exit 1; }
rm -f "$puerto" "$plato.tty"
socat pty,raw,echo=0,link="$puerto" pty,raw,echo=0,link="$plato.tty" &
s=$!
trap 'kill $s 2>/dev/null; rm -f "$puerto" "$plato.tty"' EXIT
trap 'exit 0' INT TERM
i=0
while [ ! -e "$plato.tty" ] && [ $i -lt 50 ]; do sleep 0.1; i=$((i + 1)); done
exec 3>"$plato.tty"
antes=""
while kill -0 $s 2>/dev/null; do
    peso=$(cat "$plato" 2>/dev/null | tr -d ' \r\n' | tr , .)
    case $peso in ''|*[!0-9.+-]*) peso=0 ;; esac
    [ "$peso" = "$antes" ] && marca=ST || marca=US
    antes=$peso
    printf '%s,GS,%+010.3fkg\r\n' "$marca" "$peso" >&3 || break
    sleep 0.5
done
