#!/usr/bin/env bash
# Azure Service Bus stand-in (stubs/ServiceBusEmulator): install | start | stop, on loopback.
# start runs two namespaces: a Standard one, and a Basic one (its tier is what add-machine asks).
set -euo pipefail
cd "$(dirname "$0")/../.."
state="${MQE_STATE:?MQE_STATE not set}"
amqp="${MQE_ASB_AMQP_PORT:-5682}" admin="${MQE_ASB_ADMIN_PORT:-5310}"
basic_amqp="${MQE_ASB_BASIC_AMQP_PORT:-5683}" basic_admin="${MQE_ASB_BASIC_ADMIN_PORT:-5311}"
start_one() { # name amqp-port admin-port sku
  dotnet "$state/servicebus-emulator/ServiceBusEmulator.dll" --amqp-port "$2" --admin-port "$3" --sku "$4" >"$state/$1.log" 2>&1 &
  echo $! > "$state/$1.pid"
  for _ in $(seq 1 100); do
    grep -q ready "$state/$1.log" && break
    kill -0 "$(cat "$state/$1.pid")" 2>/dev/null || { cat "$state/$1.log"; exit 1; }
    sleep 0.2
  done
  grep -q ready "$state/$1.log" || { echo "Service Bus stand-in did not start"; exit 1; }
}
case "${1:-}" in
  install) ;;
  start)
    dotnet build -v q -o "$state/servicebus-emulator" stubs/ServiceBusEmulator/ServiceBusEmulator.csproj >/dev/null
    start_one servicebus "$amqp" "$admin" Standard
    start_one servicebus-basic "$basic_amqp" "$basic_admin" Basic
    printf 'export MQE_ASB_AMQP_PORT=%s\nexport MQE_ASB_ADMIN_PORT=%s\n' "$amqp" "$admin" >> "$state/env"
    printf 'export MQE_ASB_BASIC_AMQP_PORT=%s\nexport MQE_ASB_BASIC_ADMIN_PORT=%s\n' "$basic_amqp" "$basic_admin" >> "$state/env"
    ;;
  stop)
    for name in servicebus servicebus-basic; do
      [ -f "$state/$name.pid" ] && kill "$(cat "$state/$name.pid")" 2>/dev/null || true
      rm -f "$state/$name.pid"
    done
    ;;
  *) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
