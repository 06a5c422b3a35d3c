// Stands in for the rule evaluation of an Azure Service Bus subscription (true/false, correlation and simple SQL filters).
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Amqp;

namespace ServiceBusEmulator;

static class Rules
{
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    public static bool Matches(XElement rule, Message m)
    {
        var filter = rule.Element(XName.Get("Filter", Entity.Ns));
        if (filter == null) return true;
        string type = filter.Attribute(Xsi + "type")?.Value ?? "";
        string Get(string n) => filter.Element(XName.Get(n, Entity.Ns))?.Value;
        switch (type)
        {
            case "TrueFilter": return true;
            case "FalseFilter": return false;
            case "CorrelationFilter":
                var p = m.Properties;
                bool Eq(string want, string have) => want == null || want == have;
                if (!(Eq(Get("CorrelationId"), p?.CorrelationId) && Eq(Get("MessageId"), p?.MessageId) && Eq(Get("To"), p?.To)
                    && Eq(Get("ReplyTo"), p?.ReplyTo) && Eq(Get("Label"), p?.Subject) && Eq(Get("SessionId"), p?.GroupId)
                    && Eq(Get("ReplyToSessionId"), p?.ReplyToGroupId) && Eq(Get("ContentType"), p?.ContentType?.ToString())))
                    return false;
                var props = filter.Element(XName.Get("Properties", Entity.Ns));
                foreach (var kv in props?.Elements() ?? Enumerable.Empty<XElement>())
                {
                    var key = kv.Elements().First().Value;
                    var value = kv.Elements().Skip(1).First().Value;
                    if (m.ApplicationProperties?[key]?.ToString() != value) return false;
                }
                return true;
            default:
                return Sql(Get("SqlExpression") ?? "1=1", m);
        }
    }

    /// <summary>Conjunctions of comparisons "name = value" / "name != value" (value quoted or a number), 1=1 and 1=0.</summary>
    static bool Sql(string expression, Message m)
    {
        foreach (var part in Regex.Split(expression, @"\s+AND\s+", RegexOptions.IgnoreCase))
        {
            var c = Regex.Match(part.Trim(), @"^\(?\s*([\w.\[\]]+)\s*(=|!=|<>)\s*('([^']*)'|[\w.-]+)\s*\)?$");
            // A term the pattern cannot parse counts as true and is skipped. This covers OR, NOT,
            // LIKE, IN, EXISTS and the < and > comparisons, which the real SQL filter grammar
            // accepts and evaluates.
            if (!c.Success) continue;
            string name = c.Groups[1].Value.Trim('[', ']'), value = c.Groups[4].Success ? c.Groups[4].Value : c.Groups[3].Value;
            string have = name == "1" ? "1" : Property(name, m);
            bool eq = string.Equals(have, value, StringComparison.Ordinal);
            if (eq != (c.Groups[2].Value == "=")) return false;
        }
        return true;
    }

    static string Property(string name, Message m)
    {
        var p = m.Properties;
        switch (name.ToLowerInvariant())
        {
            case "sys.label": case "sys.subject": return p?.Subject;
            case "sys.messageid": return p?.MessageId;
            case "sys.correlationid": return p?.CorrelationId;
            case "sys.to": return p?.To;
            case "sys.replyto": return p?.ReplyTo;
            case "sys.sessionid": return p?.GroupId;
            case "sys.contenttype": return p?.ContentType?.ToString();
        }
        if (name.StartsWith("user.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(5);
        return m.ApplicationProperties?[name]?.ToString();
    }
}
