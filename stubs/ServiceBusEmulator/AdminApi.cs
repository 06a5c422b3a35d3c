// Stands in for the HTTP ATOM administration API of an Azure Service Bus namespace: namespace info, queues,
// topics, subscriptions and rules (get, list, create, update, delete) with their runtime counts.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ServiceBusEmulator;

class AdminApi
{
    static readonly XNamespace Atom = "http://www.w3.org/2005/Atom", Sb = Entity.Ns,
        Xsi = "http://www.w3.org/2001/XMLSchema-instance", Counts = "http://schemas.microsoft.com/netservices/2011/06/servicebus";
    readonly Broker broker;
    readonly TcpListener listener;
    readonly string sku;

    public AdminApi(Broker broker, int port, string sku)
    {
        this.broker = broker; this.sku = sku;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Open()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    /// <summary>HTTP/1.1 with keep-alive and Content-Length bodies, which is what the administration client sends.</summary>
    async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var requestLine = await ReadLine(stream);
                    if (string.IsNullOrEmpty(requestLine)) return;
                    var parts = requestLine.Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = await ReadLine(stream)))
                    {
                        int c = line.IndexOf(':');
                        headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
                    }
                    var body = new byte[headers.TryGetValue("Content-Length", out var len) ? int.Parse(len) : 0];
                    for (int read = 0; read < body.Length;) read += await stream.ReadAsync(body, read, body.Length - read);
                    int status; string text;
                    try
                    {
                        // Only If-Match and Content-Length are read from the headers, so no
                        // Authorization token is checked, where a real namespace answers 401 to a
                        // request without a valid SAS token.
                        lock (broker.Sync) (status, text) = Handle(parts[0], new Uri("http://localhost" + parts[1]), headers, Encoding.UTF8.GetString(body));
                    }
                    catch (Exception ex) { status = 400; text = Error(400, ex.Message); }
                    var payload = Encoding.UTF8.GetBytes(text ?? "");
                    var head = $"HTTP/1.1 {status} {(status < 300 ? "OK" : "Error")}\r\nContent-Type: application/atom+xml;type=entry;charset=utf-8\r\nContent-Length: {payload.Length}\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(payload);
                }
            }
            catch (IOException) { }
        }
    }

    static async Task<string> ReadLine(NetworkStream s)
    {
        var sb = new StringBuilder();
        var b = new byte[1];
        while (await s.ReadAsync(b, 0, 1) == 1)
        {
            if (b[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)b[0]);
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    static string Error(int code, string detail) => new XElement("Error", new XElement("Code", code), new XElement("Detail", detail)).ToString();

    (int, string) Handle(string method, Uri uri, Dictionary<string, string> headers, string body)
    {
        var path = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/').Split('/');
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "", StringComparer.OrdinalIgnoreCase);
        bool update = headers.ContainsKey("If-Match");
        bool enrich = query.TryGetValue("enrich", out var en) && en.Equals("true", StringComparison.OrdinalIgnoreCase);
        int skip = query.TryGetValue("$skip", out var sk) ? int.Parse(sk) : 0, top = query.TryGetValue("$top", out var tp) ? int.Parse(tp) : 100;
        XElement description = body.Length > 0 ? XElement.Parse(body).Element(Atom + "content")?.Elements().FirstOrDefault() : null;

        // CreatedTime and ModifiedTime are both the current time on every call and Name is always
        // servicebus, where a real namespace reports its own name and a fixed creation time;
        // MessagingUnits is 1 for Premium and 0 otherwise rather than the configured units.
        if (path[0] == "$namespaceinfo" && method == "GET")
            return (200, Wrap("servicebus", new XElement(Sb + "NamespaceInfo",
                new XElement(Sb + "CreatedTime", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XElement(Sb + "MessagingSKU", sku), new XElement(Sb + "MessagingUnits", sku == "Premium" ? 1 : 0),
                new XElement(Sb + "ModifiedTime", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XElement(Sb + "Name", "servicebus"), new XElement(Sb + "NamespaceType", "Messaging"))).ToString());
        if (path[0] == "$Resources" && path.Length == 2 && method == "GET")
        {
            var all = path[1].Equals("queues", StringComparison.OrdinalIgnoreCase) ? broker.Queues.Values : broker.Topics.Values;
            return (200, Feed(all.Skip(skip).Take(top).Select(e => Render(e, true))));
        }
        // Only a single path segment is taken as a queue or topic name, so a name containing a
        // slash, which the real service accepts, is read as a subscription path or gets 404 here.
        if (path.Length == 1)
        {
            broker.Queues.TryGetValue(path[0], out var queue);
            broker.Topics.TryGetValue(path[0], out var topic);
            var existing = queue ?? topic;
            switch (method)
            {
                case "GET": return existing == null ? NotFound(path[0]) : (200, Render(existing, enrich).ToString());
                case "DELETE":
                    if (existing == null) return NotFound(path[0]);
                    broker.Queues.Remove(path[0]); broker.Topics.Remove(path[0]);
                    return (200, "");
                case "PUT":
                    bool isQueue = description.Name.LocalName == "QueueDescription";
                    if (update)
                    {
                        if (existing == null) return NotFound(path[0]);
                        existing.Description = Clean(description); existing.Updated = DateTime.UtcNow;
                        return (200, Render(existing, false).ToString());
                    }
                    if (existing != null) return (409, Error(409, $"The messaging entity '{path[0]}' already exists."));
                    var created = new Entity(isQueue ? "queue" : "topic", path[0], Clean(description));
                    (isQueue ? broker.Queues : broker.Topics)[path[0]] = created;
                    return (201, Render(created, false).ToString());
            }
        }
        if (path.Length >= 2 && path[1].Equals("Subscriptions", StringComparison.OrdinalIgnoreCase))
        {
            if (!broker.Topics.TryGetValue(path[0], out var topic)) return NotFound(path[0]);
            if (path.Length == 2 && method == "GET")
                return (200, Feed(topic.Subscriptions.Values.Skip(skip).Take(top).Select(e => Render(e, enrich))));
            topic.Subscriptions.TryGetValue(path[2], out var sub);
            if (path.Length == 3)
                switch (method)
                {
                    case "GET": return sub == null ? NotFound(path[2]) : (200, Render(sub, enrich).ToString());
                    case "DELETE":
                        if (sub == null) return NotFound(path[2]);
                        topic.Subscriptions.Remove(path[2]);
                        return (200, "");
                    case "PUT":
                        var defaultRule = description.Element(Sb + "DefaultRuleDescription");
                        defaultRule?.Remove();
                        if (update)
                        {
                            if (sub == null) return NotFound(path[2]);
                            sub.Description = Clean(description); sub.Updated = DateTime.UtcNow;
                            return (200, Render(sub, false).ToString());
                        }
                        if (sub != null) return (409, Error(409, $"The messaging entity '{path[2]}' already exists."));
                        sub = new Entity("subscription", path[2], Clean(description)) { Topic = topic };
                        var rule = defaultRule != null ? new XElement(Sb + "RuleDescription", defaultRule.Elements()) : new XElement(Sb + "RuleDescription",
                            new XElement(Sb + "Filter", new XAttribute(Xsi + "type", "TrueFilter"), new XElement(Sb + "SqlExpression", "1=1")),
                            new XElement(Sb + "Action", new XAttribute(Xsi + "type", "EmptyRuleAction")));
                        if (rule.Element(Sb + "Name") == null) rule.Add(new XElement(Sb + "Name", "$Default"));
                        sub.Rules.Add(rule);
                        topic.Subscriptions[path[2]] = sub;
                        return (201, Render(sub, false).ToString());
                }
            if (sub == null) return NotFound(path[2]);
            if (path.Length == 4 && method == "GET")
                return (200, Feed(sub.Rules.Skip(skip).Take(top).Select(r => Wrap(r.Element(Sb + "Name").Value, r))));
            if (path.Length == 5)
            {
                var existing = sub.Rules.FirstOrDefault(r => r.Element(Sb + "Name")?.Value == path[4]);
                switch (method)
                {
                    case "GET": return existing == null ? NotFound(path[4]) : (200, Wrap(path[4], existing).ToString());
                    case "DELETE":
                        if (existing == null) return NotFound(path[4]);
                        sub.Rules.Remove(existing);
                        return (200, "");
                    case "PUT":
                        if (existing != null && !update) return (409, Error(409, $"The rule '{path[4]}' already exists."));
                        if (existing == null && update) return NotFound(path[4]);
                        if (description.Element(Sb + "Name") == null) description.Add(new XElement(Sb + "Name", path[4]));
                        description.Element(Sb + "CreatedAt")?.Remove();
                        description.Add(new XElement(Sb + "CreatedAt", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)));
                        if (existing != null) sub.Rules[sub.Rules.IndexOf(existing)] = description; else sub.Rules.Add(description);
                        return (existing != null ? 200 : 201, Wrap(path[4], description).ToString());
                }
            }
        }
        return (404, Error(404, "Unknown resource " + uri.AbsolutePath));
    }

    static (int, string) NotFound(string name) => (404, Error(404, $"The messaging entity '{name}' could not be found."));

    static readonly string[] RuntimeFields = { "MessageCount", "CountDetails", "SizeInBytes", "CreatedAt", "UpdatedAt", "AccessedAt", "SubscriptionCount", "EntityAvailabilityStatus" };

    static XElement Clean(XElement description)
    {
        description.Elements().Where(e => RuntimeFields.Contains(e.Name.LocalName)).Remove();
        if (description.Element(Sb + "Status") == null) description.Add(new XElement(Sb + "Status", "Active"));
        // The namespace's default history window, which the client leaves out unless duplicate detection is on.
        if (description.Name.LocalName != "SubscriptionDescription" && description.Element(Sb + "DuplicateDetectionHistoryTimeWindow") == null)
            description.Add(new XElement(Sb + "DuplicateDetectionHistoryTimeWindow", "PT10M"));
        return description;
    }

    static XElement Wrap(string title, XElement content) =>
        new XElement(Atom + "entry",
            new XElement(Atom + "id", title), new XElement(Atom + "title", new XAttribute("type", "text"), title),
            new XElement(Atom + "updated", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
            new XElement(Atom + "content", new XAttribute("type", "application/xml"), content));

    static string Feed(IEnumerable<XElement> entries) =>
        new XElement(Atom + "feed", new XElement(Atom + "title", new XAttribute("type", "text"), "Entities"), entries).ToString();

    /// <summary>The stored description plus the runtime fields the namespace keeps (counts, size, times).</summary>
    XElement Render(Entity e, bool runtime)
    {
        var d = new XElement(e.Description);
        string Time(DateTime t) => XmlConvert.ToString(t, XmlDateTimeSerializationMode.Utc);
        var stores = e.Kind == "topic" ? new[] { e.Messages } : new[] { e.Messages, e.DeadLetters, e.TransferDeadLetters };
        long active = broker.Count(e.Messages, 0), dead = e.DeadLetters.Items.Count, scheduled = broker.Count(e.Messages, 2), tdl = e.TransferDeadLetters.Items.Count;
        d.Add(new XElement(Sb + "CreatedAt", Time(e.Created)), new XElement(Sb + "UpdatedAt", Time(e.Updated)), new XElement(Sb + "AccessedAt", Time(e.Accessed)),
            new XElement(Sb + "SizeInBytes", stores.Sum(s => s.Items.Sum(m => (long)m.Bytes.Length))));
        if (e.Kind != "topic") d.Add(new XElement(Sb + "MessageCount", active + dead + scheduled + tdl));
        else d.Add(new XElement(Sb + "SubscriptionCount", e.Subscriptions.Count));
        // TransferMessageCount is always 0 because nothing is ever forwarded, while a real entity
        // reports the messages waiting in its transfer queue.
        d.Add(new XElement(Sb + "CountDetails", new XAttribute(XNamespace.Xmlns + "d2p1", Counts),
            new XElement(Counts + "ActiveMessageCount", active), new XElement(Counts + "DeadLetterMessageCount", dead),
            new XElement(Counts + "ScheduledMessageCount", scheduled), new XElement(Counts + "TransferMessageCount", 0),
            new XElement(Counts + "TransferDeadLetterMessageCount", tdl)));
        return Wrap(e.Name, d);
    }
}
