// Stands in for EasyNetQ.Management.Client's ManagementClient: the synchronous calls the RabbitMQ code makes,
// each one a real request to the broker's management HTTP API (/api/...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using EasyNetQ.Management.Client.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EasyNetQ.Management.Client
{
    /// <summary>
    /// Unlike the library's client, which is asynchronous and takes cancellation tokens, this stub
    /// offers only blocking calls and implements none of the library's client interfaces.
    /// </summary>
    public class ManagementClient : IDisposable
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy() },
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter(new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()) },
        };

        private readonly HttpClient http;

        public string HostUrl { get; }
        public int PortNumber { get; }

        public ManagementClient(string hostUrl, string username, string password, int portNumber = 15672)
        {
            HostUrl = hostUrl;
            PortNumber = portNumber;
            http = new HttpClient { BaseAddress = new Uri($"{hostUrl.TrimEnd('/')}:{portNumber}/api/") };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        }

        private static string E(string s) => Uri.EscapeDataString(s ?? "");

        private string Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json");
            // The call blocks the calling thread until the broker answers, and no cancellation
            // token reaches it. Only HttpClient's default timeout of 100 seconds bounds the wait.
            using (var response = http.SendAsync(request).GetAwaiter().GetResult())
            {
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Any non-success status, including 404 for a missing vhost, queue or exchange,
                // throws here with the response body in the message. Callers never get null back
                // for an absent object.
                if (!response.IsSuccessStatusCode)
                    throw new UnexpectedHttpStatusCodeException(response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {response.ReasonPhrase} {text}");
                return text;
            }
        }

        /// <summary>
        /// Members of the broker's JSON that have no property in the stub's models are dropped
        /// silently, because the settings ignore missing members.
        /// </summary>
        private T Get<T>(string path) => JsonConvert.DeserializeObject<T>(Send(HttpMethod.Get, path), Settings);

        public Overview GetOverview(GetLengthsCriteria lengthsCriteria = null, GetRatesCriteria ratesCriteria = null)
        {
            var query = new List<string>();
            if (lengthsCriteria != null) query.Add($"lengths_age={lengthsCriteria.Age}&lengths_incr={lengthsCriteria.Increment}");
            if (ratesCriteria != null) query.Add($"msg_rates_age={ratesCriteria.Age}&msg_rates_incr={ratesCriteria.Increment}");
            return Get<Overview>("overview" + (query.Count > 0 ? "?" + string.Join("&", query) : ""));
        }

        public IEnumerable<Vhost> GetVHosts() => Get<List<Vhost>>("vhosts");

        public Vhost GetVhost(string vhostName) => Get<Vhost>("vhosts/" + E(vhostName));

        public void CreateVirtualHost(Vhost vhost) => Send(HttpMethod.Put, "vhosts/" + E(vhost.Name), VhostBody(vhost));

        public void UpdateVirtualHost(Vhost vhost) => CreateVirtualHost(vhost);

        private static object VhostBody(Vhost vhost) => new Dictionary<string, object>
        {
            ["description"] = vhost.Description ?? "",
            ["tags"] = string.Join(",", vhost.Tags ?? new string[0]),
            ["default_queue_type"] = vhost.DefaultQueueType,
            ["tracing"] = vhost.Tracing,
        };

        /// <summary>The vhost's limits (max-connections, max-queues); empty when none are set.</summary>
        public Dictionary<string, object> GetVhostLimits(Vhost vhost)
        {
            var limits = Get<List<JObject>>("vhost-limits/" + E(vhost.Name)).FirstOrDefault();
            return limits?["value"]?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();
        }

        public IEnumerable<Queue> GetQueues() => Get<List<Queue>>("queues");

        /// <summary>Queues without message statistics, only names, arguments and totals.</summary>
        public IEnumerable<Queue> GetQueuesLite() => Get<List<Queue>>("queues?disable_stats=true&enable_queue_totals=true");

        public Queue GetQueue(string queueName, Vhost vhost) => Get<Queue>($"queues/{E(vhost.Name)}/{E(queueName)}");

        public void CreateQueue(QueueInfo queueInfo, Vhost vhost) =>
            Send(HttpMethod.Put, $"queues/{E(vhost.Name)}/{E(queueInfo.Name)}", new Dictionary<string, object>
            {
                ["auto_delete"] = queueInfo.AutoDelete,
                ["durable"] = queueInfo.Durable,
                ["arguments"] = queueInfo.Arguments ?? new InputArguments(),
            });

        public void DeleteQueue(Queue queue) => Send(HttpMethod.Delete, $"queues/{E(queue.Vhost)}/{E(queue.Name)}");

        public void Purge(Queue queue) => Send(HttpMethod.Delete, $"queues/{E(queue.Vhost)}/{E(queue.Name)}/contents");

        public IEnumerable<Exchange> GetExchanges() => Get<List<Exchange>>("exchanges");

        public void CreateExchange(ExchangeInfo exchangeInfo, Vhost vhost) =>
            Send(HttpMethod.Put, $"exchanges/{E(vhost.Name)}/{E(exchangeInfo.Name)}", new Dictionary<string, object>
            {
                ["type"] = exchangeInfo.Type,
                ["auto_delete"] = exchangeInfo.AutoDelete,
                ["durable"] = exchangeInfo.Durable,
                ["internal"] = exchangeInfo.Internal,
                ["arguments"] = exchangeInfo.Arguments ?? new InputArguments(),
            });

        public void DeleteExchange(Exchange exchange) => Send(HttpMethod.Delete, $"exchanges/{E(exchange.Vhost)}/{E(exchange.Name)}");

        public IEnumerable<Binding> GetBindings() => Get<List<Binding>>("bindings");

        public IEnumerable<Binding> GetBindingsWithSource(Exchange exchange) =>
            Get<List<Binding>>($"exchanges/{E(exchange.Vhost)}/{E(exchange.Name)}/bindings/source");

        public void CreateBinding(Exchange exchange, Queue queue, BindingInfo bindingInfo) =>
            Send(HttpMethod.Post, $"bindings/{E(queue.Vhost)}/e/{E(exchange.Name)}/q/{E(queue.Name)}", bindingInfo);

        public void CreateBinding(Exchange sourceExchange, Exchange destinationExchange, BindingInfo bindingInfo) =>
            Send(HttpMethod.Post, $"bindings/{E(destinationExchange.Vhost)}/e/{E(sourceExchange.Name)}/e/{E(destinationExchange.Name)}", bindingInfo);

        public void DeleteBinding(Binding binding) =>
            Send(HttpMethod.Delete, $"bindings/{E(binding.Vhost)}/e/{E(binding.Source)}/{(binding.DestinationType == "queue" ? "q" : "e")}/{E(binding.Destination)}/{E(binding.PropertiesKey)}");

        private static string PolicyPath(PolicyType policyType) => policyType == PolicyType.User ? "policies" : "operator-policies";

        public IEnumerable<RawPolicy> GetRawPolicies(PolicyType policyType) => Get<List<RawPolicy>>(PolicyPath(policyType));

        public void CreatePolicy(RawPolicy policy, PolicyType policyType) =>
            Send(HttpMethod.Put, $"{PolicyPath(policyType)}/{E(policy.Vhost)}/{E(policy.Name)}", policy);

        /// <summary>Shovel statuses; dynamic ones get their AMQP 1.0 addresses from the shovel parameters.</summary>
        public IEnumerable<Shovel> GetShovels()
        {
            var shovels = Get<List<Shovel>>("shovels");
            var parameters = Get<List<JObject>>("parameters/shovel");
            foreach (var shovel in shovels.Where(s => s.Type == ShovelType.Dynamic))
            {
                var value = parameters.FirstOrDefault(p => (string)p["vhost"] == shovel.Vhost && (string)p["name"] == shovel.Name)?["value"];
                if (value != null)
                    shovel.DynamicShovelData = new DynamicShovelData { SrcAddress = (string)value["src-address"], DestAddress = (string)value["dest-address"] };
            }
            return shovels;
        }

        public IEnumerable<FeatureFlag> GetFeatureFlags() => Get<List<FeatureFlag>>("feature-flags");

        public void Dispose() => http.Dispose();
    }

    public class UnexpectedHttpStatusCodeException : Exception
    {
        public System.Net.HttpStatusCode StatusCode { get; }

        public UnexpectedHttpStatusCodeException(System.Net.HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
