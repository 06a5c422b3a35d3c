#!/usr/bin/env bash
# Azure Service Bus stand-in (stubs/ServiceBusEmulator): install | start | stop, on loopback.
set -euo pipefail
cd "$(dirname "$0")/../.."
state="${MQE_STATE:?MQE_STATE not set}"
amqp="${MQE_ASB_AMQP_PORT:-5682}" admin="${MQE_ASB_ADMIN_PORT:-5310}"
case "${1:-}" in
  install) ;;
  start)
    dotnet build -v q -o "$state/servicebus-emulator" stubs/ServiceBusEmulator/ServiceBusEmulator.csproj >/dev/null
    dotnet "$state/servicebus-emulator/ServiceBusEmulator.dll" --amqp-port "$amqp" --admin-port "$admin" >"$state/servicebus.log" 2>&1 &
    echo $! > "$state/servicebus.pid"
    for _ in $(seq 1 100); do
      grep -q ready "$state/servicebus.log" && break
      kill -0 "$(cat "$state/servicebus.pid")" 2>/dev/null || { cat "$state/servicebus.log"; exit 1; }
      sleep 0.2
    done
    grep -q ready "$state/servicebus.log" || { echo "Service Bus stand-in did not start"; exit 1; }
    printf 'export MQE_ASB_AMQP_PORT=%s\nexport MQE_ASB_ADMIN_PORT=%s\n' "$amqp" "$admin" >> "$state/env"
    ;;
  stop)
    [ -f "$state/servicebus.pid" ] && kill "$(cat "$state/servicebus.pid")" 2>/dev/null || true
    rm -f "$state/servicebus.pid"
    ;;
  *) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
