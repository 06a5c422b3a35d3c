using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Evbevik.ActiveMQ.Projects;
using Newtonsoft.Json.Linq;

namespace Evbevik.ActiveMQ.Internal
{
    /// <summary>
    /// Talks to the broker's JMX MBeans over HTTP (Jolokia): loads destinations with their
    /// statistics, creates and removes queues and topics, browses, sends, removes and purges
    /// messages. The machine's Username and Password, when set, go as basic authentication.
    /// </summary>
    public class AMQBrokerProxy
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly AMQMachineItem machine;
        private string brokerMBean;

        public AMQBrokerProxy(AMQMachineItem machine)
        {
            this.machine = machine;
        }

        public void CreateQueue(string name) => Exec("addQueue", name);

        public void CreateTopic(string name) => Exec("addTopic", name);

        public void RemoveQueue(string name) => Exec("removeQueue", name);

        public void RemoveTopic(string name) => Exec("removeTopic", name);

        /// <summary>
        /// The messages of a queue or topic, one JSON object each, as the MBean's browse() gives them.
        /// </summary>
        public JArray Browse(AMQDestinationInfo destination) => (JArray)Exec(destination, "browse()");

        /// <summary>
        /// Sends a text message (JMX carries no other body); the broker sets each header on it by
        /// name, JMS headers (JMSCorrelationID, ...) as well as properties. Returns the message id.
        /// </summary>
        public string SendTextMessage(AMQDestinationInfo destination, Dictionary<string, string> headers, string body) =>
            (string)Exec(destination, "sendTextMessage(java.util.Map,java.lang.String)", JObject.FromObject(headers), body);

        public bool RemoveMessage(AMQDestinationInfo destination, string messageId) => (bool)Exec(destination, "removeMessage(java.lang.String)", messageId);

        public void Purge(AMQDestinationInfo destination) => Exec(destination, "purge()");

        /// <summary>
        /// Queues and topics with their MBean attributes as properties; durable subscribers
        /// (active or not) are put on their topics.
        /// </summary>
        public AMQLoadedMachine LoadMachine()
        {
            var lists = Send(new JObject { ["type"] = "read", ["mbean"] = BrokerMBean,
                ["attribute"] = new JArray("Queues", "Topics", "DurableTopicSubscribers", "InactiveDurableTopicSubscribers") });

            var loaded = new AMQLoadedMachine
            {
                Queues = ReadAll(lists["Queues"]).Select(p => Fill(new AMQQueueDataInfo((string)p["Name"], machine), p)).ToList(),
                Topics = ReadAll(lists["Topics"]).Select(p => Fill(new AMQTopicDataInfo((string)p["Name"], machine), p)).ToList()
            };

            foreach (var p in ReadAll(lists["DurableTopicSubscribers"]).Concat(ReadAll(lists["InactiveDurableTopicSubscribers"])))
            {
                var topic = loaded.Topics.FirstOrDefault(t => t.QueueName == (string)p["DestinationName"]);
                topic?.Subscribers.Add(new AMQTopicSubscriber { Properties = p });
            }

            return loaded;
        }

        private static T Fill<T>(T destination, Dictionary<string, object> properties) where T : AMQDestinationInfo
        {
            destination.Properties = properties;
            destination.Count = Convert.ToInt64(properties["QueueSize"]);
            return destination;
        }

        /// <summary>
        /// Reads every attribute of the MBeans named in a list of {"objectName": ...} entries.
        /// </summary>
        private List<Dictionary<string, object>> ReadAll(JToken objectNames)
        {
            var requests = new JArray(objectNames.Select(o => new JObject { ["type"] = "read", ["mbean"] = o["objectName"] }));
            if (requests.Count == 0)
                return new List<Dictionary<string, object>>();

            return ((JArray)Send(requests)).Select(value => ((JObject)value).Properties()
                .ToDictionary(p => p.Name, p => p.Value.ToObject<object>())).ToList();
        }

        private string BrokerMBean => brokerMBean ??= (string)Send(new JObject
            { ["type"] = "search", ["mbean"] = "org.apache.activemq:type=Broker,brokerName=*" }).First;

        private void Exec(string operation, string name)
        {
            Send(new JObject { ["type"] = "exec", ["mbean"] = BrokerMBean, ["operation"] = operation, ["arguments"] = new JArray(name) });
        }

        private JToken Exec(AMQDestinationInfo destination, string operation, params object[] arguments)
        {
            string mbean = BrokerMBean + ",destinationType=" + (destination is AMQTopicDataInfo ? "Topic" : "Queue") + ",destinationName=" + destination.QueueName;
            return Send(new JObject { ["type"] = "exec", ["mbean"] = mbean, ["operation"] = operation, ["arguments"] = new JArray(arguments) });
        }

        /// <summary>
        /// Posts one request (or an array of them) and returns the value (or the array of values);
        /// a response with an error status throws.
        /// </summary>
        private JToken Send(JToken request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, machine.JolokiaUrl) { Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json") };
            if (machine.Username != null)
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(machine.Username + ":" + machine.Password)));
            var response = http.SendAsync(message).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var body = JToken.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());

            foreach (var answer in body is JArray ? body.ToArray() : new[] { body })
            {
                if ((int)answer["status"] != 200)
                    throw new InvalidOperationException("ActiveMQ: " + answer["error"]);
            }

            return body is JArray array ? new JArray(array.Select(a => a["value"])) : body["value"];
        }
    }
}
