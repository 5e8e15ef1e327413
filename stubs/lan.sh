#!/bin/bash
# Stand-in network for WanIP: a UPnP gateway (the real miniupnpd from Debian's miniupnpd-nftables)
# and a LAN host, each in a network namespace of its own; runs COMMAND on the LAN host.
# Usage, as root: stubs/lan.sh WAN_ADDRESS COMMAND...
# The gateway is 10.77.0.1 and fd77::1 on the LAN (10.77.0.0/24, fd77::/64) and WAN_ADDRESS on its
# WAN side; the LAN host is 10.77.0.2 and fd77::2 with its default routes via the gateway, and also
# holds nic0, an interface with no address, as real hosts do. Nothing touches the machine's own
# namespace.
# Exits with COMMAND's status.
set -e
if [ $# -lt 2 ]; then echo "usage: $0 WAN_ADDRESS COMMAND..." >&2; exit 2; fi
wan=$1; shift
PATH=$PATH:/usr/sbin:/sbin
miniupnpd=$(command -v miniupnpd) || { echo "miniupnpd is missing: apt-get install miniupnpd-nftables" >&2; exit 1; }
conf=$(cd "$(dirname "$0")" && pwd)/miniupnpd.conf
gw=wanip-gw-$$; lan=wanip-lan-$$
tmp=$(mktemp -d)
pid=
cleanup() {
  set +e
  [ -n "$pid" ] && kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null
  ip netns del "$gw" 2>/dev/null
  ip netns del "$lan" 2>/dev/null
  rm -rf "$tmp"
}
trap cleanup EXIT

ip netns add "$gw"
ip netns add "$lan"
ip -n "$gw" link set lo up
ip -n "$lan" link set lo up
# LAN: lan0 on the gateway, eth0 on the host
ip -n "$gw" link add lan0 type veth peer name eth0 netns "$lan"
ip -n "$gw" addr add 10.77.0.1/24 dev lan0
ip -n "$gw" link set lan0 up
ip -n "$lan" addr add 10.77.0.2/24 dev eth0
ip -n "$lan" link set eth0 up
ip -n "$lan" route add default via 10.77.0.1
# and over IPv6: fd77::1 on the gateway, fd77::2 on the host
ip -n "$gw" addr add fd77::1/64 dev lan0 nodad
ip -n "$lan" addr add fd77::2/64 dev eth0 nodad
ip -n "$lan" route add default via fd77::1
# an interface with no address on the LAN host
ip -n "$lan" link add nic0 type veth peer name nic1 netns "$gw"
# WAN: wan0 holds WAN_ADDRESS; its peer wan1 stays in the gateway namespace
ip -n "$gw" link add wan0 type veth peer name wan1
ip -n "$gw" addr add "$wan/24" dev wan0
ip -n "$gw" link set wan0 up
ip -n "$gw" link set wan1 up

ip netns exec "$gw" "$miniupnpd" -d -f "$conf" -P "$tmp/miniupnpd.pid" > "$tmp/miniupnpd.log" 2>&1 &
pid=$!
for i in $(seq 50); do
  ip netns exec "$gw" ss -Hlun 'sport = :1900' | grep -q . && break
  if ! kill -0 "$pid" 2>/dev/null || [ "$i" = 50 ]; then
    echo "miniupnpd did not start:" >&2; cat "$tmp/miniupnpd.log" >&2; exit 1
  fi
  sleep 0.2
done

set +e
ip netns exec "$lan" "$@"
exit $?
