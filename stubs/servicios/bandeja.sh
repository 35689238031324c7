#!/usr/bin/env bash
# Stand-in for what Windows gives the tray program before it starts: the desktop's title bars
# (openbox, when no window manager runs yet), the notification area (trayer, a small X system tray,
# at the top right of the screen) and the EVVODEX-Servicios Windows service,
# i.e. the engine running as node/node.exe servicio.js in the exe's folder (it exits at once when
# its port is already taken). stubs/entorno.sh puts this in front of a command that runs
# EvvodexServicios.exe; it then runs that command and takes the tray area away after it.
#   stubs/servicios/bandeja.sh mono .../EvvodexServicios.exe
ESTADO=${EVVODEX_ESTADO:-/tmp/evvodex-entorno}
for p in trayer openbox; do dpkg -s $p >/dev/null 2>&1 || DEBIAN_FRONTEND=noninteractive apt-get install -y $p >/dev/null; done
for a do case $a in *EvvodexServicios.exe) dir=$(dirname "$a") ;; esac; done
if [ -n "$dir" ] && [ -e "$dir/servicio.js" ]; then
    # (without this script's descriptors: a caller's flock lock among them)
    (for f in /proc/$BASHPID/fd/*; do n=${f##*/}; [ "$n" -gt 2 ] && eval "exec $n>&-"; done
     cd "$dir" && exec nohup node/node.exe servicio.js) </dev/null >>"$ESTADO/motor.log" 2>&1 &
fi
openbox >/dev/null 2>&1 &
o=$!
trayer --edge top --align right --widthtype request --height 32 --transparent false --tint 0xdddddd >/dev/null 2>&1 &
t=$!
sleep 1
"$@"
r=$?
kill $t $o 2>/dev/null
exit $r
