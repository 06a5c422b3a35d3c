/*
 * Caches one RMQConnection per channel type and virtual host for a single machine, creating each
 * on first request and reusing it until CloseAll closes and forgets them all. The dictionary
 * doubles as the lock, so concurrent callers asking for the same key share one connection.
 */
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.RabbitMQ.Projects;
using EasyNetQ.Management.Client;
using EasyNetQ.Management.Client.Model;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Evbevik.RabbitMQ
{
    public class RMQConnectionRepository
    {
        private Dictionary<string, RMQConnection> connections = new();
        public RMQMachineItem Machine;

        public RMQConnectionRepository(RMQMachineItem machine)
        {
            this.Machine = machine;
        }

        public RMQConnection GetConnection(string vhost, RMQChannelType channelType)
        {
            // The channel type only shapes the key, not the connection, so two channel types on
            // one vhost get two separate connections; the key is the enum name, a colon, then the
            // vhost.
            var key = channelType.ToString() + ":" + vhost;
            lock (connections)
            {
                if (!connections.ContainsKey(key))
                {
                    connections[key] = new RMQConnection(Machine, vhost, true);
                }
                return connections[key];
            }
        }

        public void CloseAll()
        {
            lock (connections)
            {
                foreach (var connection in connections.Values)
                {
                    connection.Close();
                }
                connections.Clear();
            }
        }

        public string DebugStatus
        {
            get
            {
                string status = "";
                foreach (var connection in connections.Values)
                {
                    // Each connection adds vhost:IsOpen followed by a semicolon, so an open
                    // connection on / adds /:True; to the string.
                    status = status + connection.vhost + ":" + connection.IsOpen.ToString() + ";";
                }
                return status;
            }
        }


    }
}
