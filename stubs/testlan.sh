#!/usr/bin/env bash
# Test LAN for Norvanor Discovery (run as root; needs iproute2 and python3).
# Builds network namespaces joined by a bridge in a namespace of its own: the finder's host
# nvd-finder (10.19.76.1/24, default route on its veth) and two devices running device.py,
# nvd-kiosk-1 (10.19.76.11) and nvd-kiosk-2 (10.19.76.12). Runs the given command in
# nvd-finder, then stops the stand-ins and removes the namespaces; exits with the command's code.
# Usage: bash stubs/testlan.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
namespaces="nvd-finder nvd-kiosk-1 nvd-kiosk-2 nvd-bridge"

cleanup()
{
    for ns in $namespaces; do
        for pid in $(ip netns pids "$ns" 2>/dev/null); do
            kill "$pid" 2>/dev/null || true
        done
        ip netns del "$ns" 2>/dev/null || true
    done
}

add_host()
{
    ip netns add "$1"
    ip -n nvd-bridge link add "$1" type veth peer name lan0 netns "$1"
    ip -n nvd-bridge link set "$1" master br0 up
    ip -n "$1" link set lo up
    ip -n "$1" addr add "$2/24" dev lan0
    ip -n "$1" link set lan0 up
}

cleanup
trap cleanup EXIT
ip netns add nvd-bridge
ip -n nvd-bridge link add br0 type bridge
ip -n nvd-bridge link set br0 up
add_host nvd-finder 10.19.76.1
ip -n nvd-finder route add default dev lan0
for n in 1 2; do
    add_host "nvd-kiosk-$n" "10.19.76.1$n"
    ip netns exec "nvd-kiosk-$n" python3 "$here/device.py" "kiosk-$n" "10.19.76.1$n" &
done
for n in 1 2; do
    for try in $(seq 50); do
        ip netns exec "nvd-kiosk-$n" ss -Hlnu sport = :1976 | grep -q . && break
        sleep 0.1
    done
done

set +e
ip netns exec nvd-finder "$@"
exit $?
