#!/bin/bash
# ActiveMQ host: Debian activemq 5.17.2 on loopback with Jolokia (JMX over HTTP); config in stubs/activemq.
# install | start | stop. start appends AMQ_JOLOKIA_PORT and AMQ_JOLOKIA_URL to "$MQE_STATE/env".
set -e
root="$(cd "$(dirname "$0")/../.." && pwd)"
state="${MQE_STATE:-/tmp/mqe-state}/activemq"
port="${AMQ_JOLOKIA_PORT:-8161}"
case "$1" in
  install)
    pkgs="activemq libjolokia-core-java libjetty9-java"
    dpkg -s $pkgs >/dev/null 2>&1 || DEBIAN_FRONTEND=noninteractive apt-get -o DPkg::Lock::Timeout=900 install -y -qq $pkgs ||
      { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get -o DPkg::Lock::Timeout=900 install -y -qq $pkgs; }
    ;;
  start)
    rm -rf "$state"
    AMQ_JOLOKIA_PORT="$port" bash "$root/stubs/activemq/start.sh" "$state"
    { echo "export AMQ_JOLOKIA_PORT=$port"; echo "export AMQ_JOLOKIA_URL=http://127.0.0.1:$port/api/jolokia"; } >> "${MQE_STATE:-/tmp/mqe-state}/env"
    ;;
  stop)
    if [ -f "$state/activemq.pid" ]; then
      pid="$(cat "$state/activemq.pid")"
      kill "$pid" 2>/dev/null || true
      for i in $(seq 1 40); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
      kill -9 "$pid" 2>/dev/null || true
      rm -f "$state/activemq.pid"
    fi
    ;;
  *) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
