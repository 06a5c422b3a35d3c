#!/usr/bin/env bash
# MSMQ host: no service runs; stubs/System.Messaging and stubs/mqrt (libmqrt.so) keep the queues in a store folder.
# install: gcc for libmqrt (the build compiles it); start: make an empty store and export its folder for the tests; stop: drop the store.
set -euo pipefail
cd "$(dirname "$0")/../.."
STATE="${MQE_STATE:-/tmp/mqe-state}"
STORE="$STATE/msmq-store"
case "${1:-}" in
  install)
    if ! command -v gcc >/dev/null; then
      apt-get -o DPkg::Lock::Timeout=900 install -y gcc libc6-dev || { apt-get update -qq && apt-get -o DPkg::Lock::Timeout=900 install -y gcc libc6-dev; }
    fi
    ;;
  start)
    mkdir -p "$STATE"
    rm -rf "$STORE" && mkdir -p "$STORE"
    { echo "export MSMQ_STORE=$STORE"; echo "export MSMQ_DS_ENABLED=1"; } >> "$STATE/env"
    # The agent's port 39010 lies in Linux's ephemeral range: reserve it, so that no client connection holds it when the agent starts.
    reserved="$(cat /proc/sys/net/ipv4/ip_local_reserved_ports 2>/dev/null || true)"
    echo "$reserved" > "$STATE/reserved-ports"
    sysctl -qw net.ipv4.ip_local_reserved_ports="${reserved:+$reserved,}39010" 2>/dev/null || true
    ;;
  stop)
    rm -rf "$STORE"
    [ -f "$STATE/reserved-ports" ] && sysctl -qw net.ipv4.ip_local_reserved_ports="$(cat "$STATE/reserved-ports")" 2>/dev/null || true
    rm -f "$STATE/reserved-ports"
    ;;
  *) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
