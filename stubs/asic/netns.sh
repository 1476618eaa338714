#!/bin/sh
# Stand-in network for the ASIC hosts: a network namespace (t720asic) joined to this machine by a
# veth pair on the private 10.207.19.0/24 (host side .1), with asic_standin.py playing one miner
# per address inside it. Nothing here reaches any other network.
#   netns.sh up     create it (again: no change) and start the devices; prints them
#   netns.sh down   stop the devices and delete the namespace (nothing up: no change)
# Needs root and iproute2. T720ASIC_DEVICES names another device file; T720ASIC_DIR the run folder.
set -eu
NS=t720asic
HOST_IF=t720asic0
NS_IF=t720asic1
HOST_ADDR=10.207.19.1/24
HERE=$(cd "$(dirname "$0")" && pwd)
DEVICES=${T720ASIC_DEVICES:-$HERE/devices.json}
RUN=${T720ASIC_DIR:-/tmp/t720asic}
PIDFILE=$RUN/asic_standin.pid

running() {
    [ -f "$PIDFILE" ] || return 1
    pid=$(cat "$PIDFILE")
    [ -r "/proc/$pid/cmdline" ] && tr '\0' ' ' <"/proc/$pid/cmdline" | grep -q asic_standin.py
}

addresses() {
    python3 -c 'import json,sys; print(" ".join(d["address"] for d in json.load(open(sys.argv[1]))))' "$DEVICES"
}

show() {
    python3 - "$DEVICES" <<'EOF'
import json, sys
for d in json.load(open(sys.argv[1])):
    kind = d.get("kind", "managed")
    if kind == "stock":
        login = "web login %s / %s (Digest)" % (d.get("web_user", "root"), d.get("web_password", "root"))
    elif kind == "silent":
        login = "accepts connections, never answers"
    else:
        login = "unlock password %s; after restore web login %s / %s" % (
            d.get("password", "admin"), d.get("web_user", "root"), d.get("web_password", "root"))
    extra = " (no api_profile)" if d.get("profiled", True) is False else ""
    print("  %-15s %-8s%s %s" % (d["address"], kind, extra, login))
EOF
}

up() {
    mkdir -p "$RUN"
    ip netns list | grep -qw "^$NS" || ip netns add "$NS"
    ip -n "$NS" link set lo up
    if ! ip link show "$HOST_IF" >/dev/null 2>&1; then
        ip link add "$HOST_IF" type veth peer name "$NS_IF" netns "$NS"
    fi
    ip addr replace "$HOST_ADDR" dev "$HOST_IF"
    ip link set "$HOST_IF" up
    for address in $(addresses); do
        ip -n "$NS" addr replace "$address/24" dev "$NS_IF"
    done
    ip -n "$NS" link set "$NS_IF" up
    if ! running; then
        ip netns exec "$NS" python3 "$HERE/asic_standin.py" --config "$DEVICES" \
            </dev/null >/dev/null 2>>"$RUN/asic_standin.log" &
        echo $! >"$PIDFILE"
    fi
    for address in $(addresses); do
        tries=0
        until timeout 1 bash -c "exec 3<>/dev/tcp/$address/80 && exec 4<>/dev/tcp/$address/4028" 2>/dev/null; do
            tries=$((tries + 1))
            if [ "$tries" -ge 20 ] || ! running; then
                echo "asic stand-in did not come up on $address; see $RUN/asic_standin.log" >&2
                exit 1
            fi
            sleep 0.5
        done
    done
    echo "ASIC stand-ins up in namespace $NS (pid $(cat "$PIDFILE"), log $RUN/asic_standin.log):"
    show
}

down() {
    if running; then
        pid=$(cat "$PIDFILE")
        kill -TERM "$pid"
        tries=0
        while kill -0 "$pid" 2>/dev/null && [ "$tries" -lt 50 ]; do sleep 0.1; tries=$((tries + 1)); done
    fi
    rm -f "$PIDFILE"
    if ip netns list | grep -qw "^$NS"; then ip netns delete "$NS"; fi
    if ip link show "$HOST_IF" >/dev/null 2>&1; then ip link delete "$HOST_IF"; fi
    echo "ASIC stand-ins down."
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    *) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
