#!/bin/bash
# RabbitMQ host: Debian rabbitmq-server with the management, stream and shovel plugins, on loopback,
# user test/test (administrator, full rights on "/"). install | start | stop.
# start appends MQE_RMQ_HOST, MQE_RMQ_AMQP_PORT, MQE_RMQ_MGMT_PORT, MQE_RMQ_STREAM_PORT to "$MQE_STATE/env".
set -e
STATE="${MQE_STATE:-/tmp/mqe-state}"
D="$STATE/rabbitmq"
AMQP="${MQE_RMQ_AMQP_PORT:-5672}" MGMT="${MQE_RMQ_MGMT_PORT:-15672}" STREAM="${MQE_RMQ_STREAM_PORT:-5552}"
DIST="${MQE_RMQ_DIST_PORT:-25672}" NODE=mqe-rabbit@localhost
ctl() { HOME="$D" rabbitmqctl --erlang-cookie "$(cat "$D/.erlang.cookie")" -n $NODE "$@"; }
case "$1" in
install)
  if ! dpkg -s rabbitmq-server >/dev/null 2>&1; then
    apt-get -o DPkg::Lock::Timeout=900 install -y --no-install-recommends rabbitmq-server curl
    # The package's own service (if the machine let it start) is not the test host.
    invoke-rc.d rabbitmq-server stop >/dev/null 2>&1 || true
  fi
  command -v curl >/dev/null || apt-get -o DPkg::Lock::Timeout=900 install -y curl
  ;;
start)
  rm -rf "$D"; mkdir -p "$D/mnesia" "$D/log"
  cat >"$D/rabbitmq.conf" <<CONF
listeners.tcp.default = 127.0.0.1:$AMQP
management.tcp.ip = 127.0.0.1
management.tcp.port = $MGMT
stream.listeners.tcp.default = 127.0.0.1:$STREAM
stream.advertised_host = localhost
stream.advertised_port = $STREAM
default_user = test
default_pass = test
default_user_tags.administrator = true
default_permissions.configure = .*
default_permissions.read = .*
default_permissions.write = .*
CONF
  # epmd is shared by all Erlang nodes: it is stopped later only if this start launched it.
  EPMD_BEFORE="$(pidof epmd || true)"
  echo '[rabbitmq_management,rabbitmq_stream,rabbitmq_stream_management,rabbitmq_shovel,rabbitmq_shovel_management].' >"$D/enabled_plugins"
  ( export HOME="$D" RABBITMQ_NODENAME=$NODE RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 RABBITMQ_DIST_PORT=$DIST \
      RABBITMQ_CONFIG_FILE="$D/rabbitmq.conf" RABBITMQ_ENABLED_PLUGINS_FILE="$D/enabled_plugins" \
      RABBITMQ_MNESIA_BASE="$D/mnesia" RABBITMQ_LOG_BASE="$D/log" ERL_EPMD_ADDRESS=127.0.0.1 \
      RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
    setsid /usr/lib/rabbitmq/bin/rabbitmq-server >"$D/server.out" 2>&1 </dev/null & echo $! >"$D/server.pid" )
  for i in $(seq 1 240); do
    curl -sf -u test:test "http://127.0.0.1:$MGMT/api/overview" >/dev/null 2>&1 && break
    kill -0 "$(cat "$D/server.pid")" 2>/dev/null || { cat "$D/server.out" >&2; exit 1; }
    sleep 0.5
  done
  curl -sf -u test:test "http://127.0.0.1:$MGMT/api/overview" >/dev/null || { echo "RabbitMQ did not start" >&2; tail -50 "$D/server.out" >&2; exit 1; }
  [ -n "$EPMD_BEFORE" ] || pidof epmd >"$D/epmd.pid" || true
  cat >>"$STATE/env" <<ENV
export MQE_RMQ_HOST=localhost
export MQE_RMQ_AMQP_PORT=$AMQP
export MQE_RMQ_MGMT_PORT=$MGMT
export MQE_RMQ_STREAM_PORT=$STREAM
ENV
  echo "RabbitMQ on 127.0.0.1: amqp $AMQP, management $MGMT, stream $STREAM (test/test)"
  ;;
stop)
  [ -f "$D/server.pid" ] || exit 0
  PID="$(cat "$D/server.pid")"
  ctl stop >/dev/null 2>&1 || true
  for i in $(seq 1 100); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
  kill -- -"$PID" 2>/dev/null || true
  [ -s "$D/epmd.pid" ] && kill "$(cat "$D/epmd.pid")" 2>/dev/null || true
  rm -f "$D/server.pid" "$D/epmd.pid"
  ;;
*) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
