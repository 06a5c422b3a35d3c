/*
 * Holds a correlation rule filter's values in public fields and a dictionary; Create copies them
 * from the SDK's CorrelationRuleFilter, storing Subject as Label. ToString renders the set values
 * as an And-joined expression. ASBRuleInfo uses that text for display, equality and hashing, so
 * its format and ordering affect how rules compare.
 */
using System.Collections.Generic;
using System.Text;
using Azure.Messaging.ServiceBus.Administration;

namespace Evbevik.ASB // a fake class for the Newtonsoft serializer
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

    public static SerializableCorrelationFilter Create(CorrelationRuleFilter cf)
    {
      var newCF = new SerializableCorrelationFilter();

      newCF.ContentType = cf.ContentType;
      newCF.CorrelationId = cf.CorrelationId;
      newCF.Label = cf.Subject;
      newCF.MessageId = cf.MessageId;
      newCF.ReplyTo = cf.ReplyTo;
      newCF.ReplyToSessionId = cf.ReplyToSessionId;
      newCF.SessionId = cf.SessionId;
      newCF.To = cf.To;
      // Each application property is copied into Properties by key.
      foreach (var kvp in cf.ApplicationProperties)
      {
        newCF.Properties[kvp.Key] = kvp.Value;
      }
      return newCF;
    }

    /// <summary>
    /// The fixed system properties come first, then Properties in the dictionary's enumeration
    /// order; null values are skipped. For example, CorrelationId "abc" plus a property x = 5 gives
    /// "CorrelationFilter: sys.CorrelationId = 'abc' And x = '5'". When every value is null, only
    /// the prefix remains.
    /// </summary>
    public override string ToString()
    {
      var corFilter = this;
      var stringBuilder = new StringBuilder();
      stringBuilder.Append("CorrelationFilter: ");
      var firstExpression = true;
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.CorrelationId", corFilter.CorrelationId);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.MessageId", corFilter.MessageId);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.To", corFilter.To);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.ReplyTo", corFilter.ReplyTo);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.Label", corFilter.Label);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.SessionId", corFilter.SessionId);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.ReplyToSessionId", corFilter.ReplyToSessionId);
      AppendPropertyExpression(ref firstExpression, stringBuilder, "sys.ContentType", corFilter.ContentType);
      foreach (var kvp in corFilter.Properties)
      {
        var key = kvp.Key;
        var value = kvp.Value;
        AppendPropertyExpression(ref firstExpression, stringBuilder, key, value);
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// The ref flag is shared across calls, so the first written expression gets no separator and
    /// each later one is preceded by " And ".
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
        builder.AppendFormat("{0} = '{1}'", propertyName, value);
      }
    }

  }
}
