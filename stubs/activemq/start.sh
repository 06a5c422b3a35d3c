#!/bin/bash
# Stands in for a customer's ActiveMQ broker: starts Debian's activemq 5.17.2 on loopback with Jolokia
# (JMX over HTTP) from Debian's libjolokia-core-java and libjetty9-java, behind the web console's users
# of a stock broker (jetty-realm.properties: admin/admin, user/user); waits until it answers.
# Usage: start.sh <state folder>   (writes <state folder>/activemq.pid; stop = kill that pid)
set -e
here="$(cd "$(dirname "$0")" && pwd)"
base="${1:?state folder}"
port="${AMQ_JOLOKIA_PORT:-8161}"
if curl -s -o /dev/null "http://127.0.0.1:$port/"; then echo "127.0.0.1:$port is in use already" >&2; exit 1; fi
mkdir -p "$base/conf" "$base/data" "$base/lib"
cp "$here/activemq.xml" "$here/log4j.properties" "$here/jetty-realm.properties" "$base/conf/"
for j in jetty9-server jetty9-servlet jetty9-http jetty9-io jetty9-util jetty9-security servlet-api jolokia-core json-simple; do
  ln -sf "/usr/share/java/$j.jar" "$base/lib/$j.jar"
done
nohup java -Xms64M -Xmx256M -XX:TieredStopAtLevel=1 -XX:+UseSerialGC \
  -Dactivemq.home=/usr/share/activemq -Dactivemq.base="$base" -Dactivemq.conf="$base/conf" \
  -Dactivemq.data="$base/data" -Dlog4j.configuration="file:$base/conf/log4j.properties" \
  -Dmqe.jolokia.port="$port" -Dmqe.openwire.port="${AMQ_OPENWIRE_PORT:-61616}" \
  -jar /usr/share/activemq/bin/activemq.jar start "xbean:file:$base/conf/activemq.xml" \
  > "$base/data/console.log" 2>&1 < /dev/null &
echo $! > "$base/activemq.pid"
for i in $(seq 1 120); do
  if curl -sf -u admin:admin "http://127.0.0.1:$port/api/jolokia/read/org.apache.activemq:type=Broker,brokerName=localhost/BrokerId" >/dev/null; then
    exit 0
  fi
  kill -0 "$(cat "$base/activemq.pid")" 2>/dev/null || { cat "$base/data/console.log" >&2; exit 1; }
  sleep 0.5
done
echo "activemq did not answer on 127.0.0.1:$port" >&2; tail -30 "$base/data/console.log" >&2; exit 1
