#!/usr/bin/env bash
# Stands in for the local network: runs COMMAND... inside a private network namespace (rib-lan,
# made if missing) that holds only loopback, up with multicast on and 224.0.0.0/4 routed to it, so
# the responder's mDNS multicast and all discovery traffic stay on this machine. Needs root and
# iproute2. Usage: stubs/lan.sh COMMAND [ARG...]
set -euo pipefail
ns=rib-lan
ip netns list | grep -qw "$ns" || ip netns add "$ns"
ip -n "$ns" link set lo up multicast on
ip -n "$ns" route replace 224.0.0.0/4 dev lo
exec ip netns exec "$ns" "$@"
