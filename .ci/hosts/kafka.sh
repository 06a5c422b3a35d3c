#!/bin/bash
# Kafka host: stubs/KafkaBroker (librdkafka's mock cluster) on loopback.
# install | start | stop. start appends MQE_KAFKA_BOOTSTRAP to "$MQE_STATE/env".
set -e
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
STATE="${MQE_STATE:-/tmp/mqe-state}"
DIR="$STATE/kafka"
TOPICS="mqe-orders:3 mqe-events mqe-range"
case "$1" in
install)
  ;; # nothing from apt: librdkafka comes with the NuGet package librdkafka.redist
start)
  mkdir -p "$DIR"
  dotnet build -c Release -v q -nologo "$ROOT/stubs/KafkaBroker/KafkaBroker.csproj" -o "$DIR/bin" >"$DIR/build.log" 2>&1 \
    || { cat "$DIR/build.log"; exit 1; }
  rm -f "$DIR/in" "$DIR/out"; mkfifo "$DIR/in"
  # The broker runs until its input closes; a sleeping writer keeps the fifo open.
  sleep infinity >"$DIR/in" 2>/dev/null </dev/null &
  echo $! >"$DIR/holder.pid"
  dotnet "$DIR/bin/KafkaBroker.dll" $TOPICS <"$DIR/in" >"$DIR/out" 2>"$DIR/err" &
  echo $! >"$DIR/broker.pid"
  for i in $(seq 1 100); do
    grep -q '^BOOTSTRAP=' "$DIR/out" 2>/dev/null && break
    kill -0 "$(cat "$DIR/broker.pid")" 2>/dev/null || { cat "$DIR/err"; exit 1; }
    sleep 0.2
  done
  BOOT="$(sed -n 's/^BOOTSTRAP=//p' "$DIR/out")"
  [ -n "$BOOT" ] || { echo "KafkaBroker did not start" >&2; cat "$DIR/err" >&2; exit 1; }
  echo "export MQE_KAFKA_BOOTSTRAP=$BOOT" >>"$STATE/env"
  echo "Kafka mock cluster at $BOOT"
  ;;
stop)
  # Closing the broker's input stops it; kill it only if it is still there after that.
  [ -f "$DIR/holder.pid" ] && kill "$(cat "$DIR/holder.pid")" 2>/dev/null || true
  if [ -f "$DIR/broker.pid" ]; then
    PID="$(cat "$DIR/broker.pid")"
    for i in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
    kill "$PID" 2>/dev/null || true
  fi
  rm -f "$DIR/holder.pid" "$DIR/broker.pid" "$DIR/in"
  ;;
*) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
