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
    ;;
  stop)
    rm -rf "$STORE"
    ;;
  *) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
