/*
 * Models one subscription rule as plain fields that round-trip through the Service Bus
 * administration types. CreateFromRuleProperties reads a RuleProperties into this shape, and
 * GetCreateOptions builds CreateRuleOptions back from it. FilterType decides whether the SQL text
 * or the correlation filter matters, and GetText, Equals and GetHashCode each consult only the
 * part that type selects. Correlation filters are compared and hashed through their ToString text.
 */
using System;
using Azure.Messaging.ServiceBus.Administration;

namespace Evbevik.ASB
{
  public class ASBRuleInfo
  {
    public String Name { get; set; }
    public ASBFilterType FilterType;
    public string SQLFilterText;
    public string ActionText;
    public SerializableCorrelationFilter CorrelationFilter;

    /// <summary>
    /// Pairs with IsDefaultRule: a rule built here passes that check, since both use the same name
    /// and a True filter.
    /// </summary>
    public static ASBRuleInfo CreateDefaultRule()
    {
      return new ASBRuleInfo
      {
        Name = "$Default",
        FilterType = ASBFilterType.True,
      };
    }

    public bool IsDefaultRule()
    {
      return Name == "$Default" && FilterType == ASBFilterType.True;
    }

    public string GetText()
    {
      var result = "";
      switch (FilterType)
      {
        case ASBFilterType.True:
          result = "True";
          break;
        case ASBFilterType.False:
          result = "False";
          break;
        case ASBFilterType.SQL:
          // Empty SQL text is replaced in place with "1=1", so after this call the rule's equality
          // and hash reflect the substituted text. For example, a SQL rule with null text returns
          // "SQL: 1=1".
          if (string.IsNullOrEmpty(SQLFilterText))
          {
            SQLFilterText = "1=1";
          }
          result = "SQL: " + SQLFilterText;
          break;
        case ASBFilterType.Correlation:
          result = CorrelationFilter.ToString();
          break;
      }
      return result;
    }

    /// <summary>
    /// ActionText is compared for every filter type, while SQL text or the correlation filter
    /// counts only when FilterType selects it. For example, two True rules with the same name and
    /// action are equal even if their leftover SQLFilterText differs.
    /// </summary>
    protected bool Equals(ASBRuleInfo other)
    {
      var x =
        string.Equals(Name, other.Name) &&
        FilterType == other.FilterType &&
        string.Equals(ActionText, other.ActionText);
      if (FilterType == ASBFilterType.SQL)
      {
        x = x && string.Equals(SQLFilterText, other.SQLFilterText);
      }
      if (FilterType == ASBFilterType.Correlation)
      {
        var cfThis = CorrelationFilter != null ? CorrelationFilter.ToString() : "";
        var cfOther = other.CorrelationFilter != null ? other.CorrelationFilter.ToString() : "";
        x = x && string.Equals(cfThis, cfOther);
      }
      return x;
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires an exact type match, so a subclass instance never equals a base ASBRuleInfo even
      // when every field is identical.
      if (obj.GetType() != this.GetType()) return false;
      return Equals((ASBRuleInfo) obj);
    }

    public override int GetHashCode()
    {
      // Hashes the same type-gated parts that Equals compares, so equal rules get equal hashes.
      // The unchecked block lets the multiply by 397 wrap instead of throwing when overflow
      // checking is on.
      unchecked
      {
        var hashCode = (Name != null ? Name.GetHashCode() : 0);
        hashCode = (hashCode*397) ^ (int) FilterType;
        hashCode = (hashCode*397) ^ (FilterType == ASBFilterType.SQL && SQLFilterText != null ? SQLFilterText.GetHashCode() : 0);
        hashCode = (hashCode*397) ^ (ActionText != null ? ActionText.GetHashCode() : 0);
        hashCode = (hashCode*397) ^ (FilterType == ASBFilterType.Correlation ? (CorrelationFilter != null ? CorrelationFilter.ToString() : "").GetHashCode() : 0);
        return hashCode;
      }
    }

    public static ASBRuleInfo CreateFromRuleProperties(RuleProperties ruleProperties)
    {
      var newRule = new ASBRuleInfo {Name = ruleProperties.Name};
      ASBFilterType filterType;
      // In the Azure SDK, TrueRuleFilter and FalseRuleFilter derive from SqlRuleFilter. They must
      // be tested before the SqlRuleFilter cast, or they would be recorded as SQL rules.
      if (ruleProperties.Filter is TrueRuleFilter)
      {
        filterType = ASBFilterType.True;
      }
      else if (ruleProperties.Filter is FalseRuleFilter)
      {
        filterType = ASBFilterType.False;
      }
      else
      {
        // sql or correlation filter
        var sqlFilter = ruleProperties.Filter as SqlRuleFilter;
        if (sqlFilter != null)
        {
          filterType = ASBFilterType.SQL;
          newRule.SQLFilterText = sqlFilter.SqlExpression;
        }
        else
        {
          // Any filter that is not True, False or SQL lands here and is treated as a correlation
          // filter.
          filterType = ASBFilterType.Correlation;
          var corFilter = ruleProperties.Filter as CorrelationRuleFilter;
          newRule.CorrelationFilter = SerializableCorrelationFilter.Create(corFilter);
        }
      }
      newRule.FilterType = filterType;

      // Only a SQL action keeps its text; any other action, or no action, leaves ActionText null.
      newRule.ActionText = (ruleProperties.Action as SqlRuleAction)?.SqlExpression;
      return newRule;
    }

    public CreateRuleOptions GetCreateOptions()
    {
      RuleFilter filter = null;
      switch (FilterType)
      {
        case ASBFilterType.True:
          filter = new TrueRuleFilter();
          break;
        case ASBFilterType.False:
          filter = new FalseRuleFilter();
          break;
        case ASBFilterType.SQL:
          filter = new SqlRuleFilter(SQLFilterText);
          break;
        case ASBFilterType.Correlation:
          var csf = this.CorrelationFilter;
          // The stored Label becomes the SDK's Subject, and each entry of Properties is copied
          // into ApplicationProperties by key.
          var correlation = new CorrelationRuleFilter
          {
            ContentType = csf.ContentType,
            CorrelationId = csf.CorrelationId,
            MessageId = csf.MessageId,
            To = csf.To,
            ReplyTo = csf.ReplyTo,
            Subject = csf.Label,
            SessionId = csf.SessionId,
            ReplyToSessionId = csf.ReplyToSessionId,
          };
          foreach (var kvp in csf.Properties)
          {
            correlation.ApplicationProperties[kvp.Key] = kvp.Value;
          }
          filter = correlation;
          break;
        default:
          throw new ArgumentOutOfRangeException("Unexpected rule filter type");
      }

      RuleAction ruleAction = null;
      // Null or empty text yields a null Action rather than an empty SqlRuleAction.
      if (string.IsNullOrEmpty(ActionText) == false)
      {
        ruleAction = new SqlRuleAction(ActionText);
      }

      return new CreateRuleOptions
      {
        Name = this.Name,
        Filter = filter,
        Action = ruleAction
      };
    }
  }
}
