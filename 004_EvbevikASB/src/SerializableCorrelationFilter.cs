/*
 * Copies an SDK CorrelationRuleFilter into plain public fields, mapping Subject to Label and
 * copying every application property, and renders the filter as one readable condition string.
 * ToString chains the non-null members through AppendPropertyExpression, which shares a
 * first-expression flag by reference to decide where separators go.
 */
using System.Collections.Generic;
using System.Text;
using Azure.Messaging.ServiceBus.Administration;

namespace Evbevik.ASB
{
    public class SerializableCorrelationFilter
    {
        public string CorrelationId;
        public string MessageId;
        public string To;
        public string ReplyTo;
        public string Label;
        public string SessionId;
        public string ReplyToSessionId;
        public string ContentType;

        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// The filter passed in must be non-null, because its members are read directly.
        /// </summary>
        public static SerializableCorrelationFilter Create(CorrelationRuleFilter correlationFilter)
        {
            SerializableCorrelationFilter filter = new SerializableCorrelationFilter();
            filter.ContentType = correlationFilter.ContentType;
            filter.CorrelationId = correlationFilter.CorrelationId;
            filter.Label = correlationFilter.Subject;
            filter.MessageId = correlationFilter.MessageId;
            filter.ReplyTo = correlationFilter.ReplyTo;
            filter.ReplyToSessionId = correlationFilter.ReplyToSessionId;
            filter.SessionId = correlationFilter.SessionId;
            filter.To = correlationFilter.To;
            foreach (var pair in correlationFilter.ApplicationProperties)
            {
                filter.Properties[pair.Key] = pair.Value;
            }
            return filter;
        }

        /// <summary>
        /// System members come first in a fixed order, followed by the application properties.
        /// Example: CorrelationId "abc" and property region "eu" give "CorrelationFilter:
        /// sys.CorrelationId = 'abc' And region = 'eu'"; when every member is null, the result is
        /// just the prefix.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("CorrelationFilter: ");
            bool firstExpression = true;
            AppendPropertyExpression(ref firstExpression, builder, "sys.CorrelationId", CorrelationId);
            AppendPropertyExpression(ref firstExpression, builder, "sys.MessageId", MessageId);
            AppendPropertyExpression(ref firstExpression, builder, "sys.To", To);
            AppendPropertyExpression(ref firstExpression, builder, "sys.ReplyTo", ReplyTo);
            AppendPropertyExpression(ref firstExpression, builder, "sys.Label", Label);
            AppendPropertyExpression(ref firstExpression, builder, "sys.SessionId", SessionId);
            AppendPropertyExpression(ref firstExpression, builder, "sys.ReplyToSessionId", ReplyToSessionId);
            AppendPropertyExpression(ref firstExpression, builder, "sys.ContentType", ContentType);
            foreach (var pair in Properties)
            {
                AppendPropertyExpression(ref firstExpression, builder, pair.Key, pair.Value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Null values are skipped entirely, so they neither print nor use up the first slot. The
        /// flag flips on the first printed expression, so " And " appears only between printed
        /// ones.
        /// </summary>
        private void AppendPropertyExpression(ref bool firstExpression, StringBuilder builder, string propertyName, object value)
        {
            if (value != null)
            {
                if (firstExpression)
                {
                    firstExpression = false;
                }
                else
                {
                    builder.Append(" And ");
                }
                // AppendFormat turns the value into text with its own ToString and wraps it in
                // single quotes.
                builder.AppendFormat("{0} = '{1}'", propertyName, value);
            }
        }
    }
}
