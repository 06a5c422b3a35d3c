/*
 * Holds one rule in an editable form. It converts from the SDK's RuleProperties and back into
 * CreateRuleOptions, and renders the rule as display text. FilterType decides which of
 * SQLFilterText or CorrelationFilter is meaningful; equality and hashing compare only the member
 * that matches the type, plus Name and ActionText.
 */
using System;
using Azure.Messaging.ServiceBus.Administration;

namespace Evbevik.ASB
{
    public class ASBRuleInfo
    {
        /// <summary>
        /// Built so that IsDefaultRule returns true for it: a rule named $Default with an
        /// always-true filter and no action.
        /// </summary>
        public static ASBRuleInfo CreateDefaultRule()
        {
            return new ASBRuleInfo
            {
                Name = "$Default",
                FilterType = ASBFilterType.True 
            };
        }

        /// <summary>
        /// ActionText is not checked, so a $Default rule with a true filter still counts as default
        /// even when it carries an action.
        /// </summary>
        public bool IsDefaultRule()
        {
            return Name == "$Default" &&
                   FilterType == ASBFilterType.True;
        }

        public string Name { get; set; }
        public ASBFilterType FilterType;
        public string SQLFilterText;
        public string ActionText;
        public SerializableCorrelationFilter CorrelationFilter;

        public string GetText()
        {
            string filter = "";
            switch (FilterType)
            {
                case ASBFilterType.True:
                    filter = "True";
                    break;
                case ASBFilterType.False:
                    filter = "False";
                    break;
                case ASBFilterType.SQL:
                    // Side effect: null or empty SQL text is overwritten with "1=1" in the object
                    // itself, so later calls to Equals, GetHashCode and GetCreateOptions also see
                    // "1=1".
                    if (string.IsNullOrEmpty(SQLFilterText))
                    {
                        SQLFilterText = "1=1";
                    }
                    filter = "SQL: " + SQLFilterText;
                    break;
                case ASBFilterType.Correlation:
                    // Needs a non-null CorrelationFilter for correlation rules, unlike Equals,
                    // which maps a null filter to an empty string.
                    filter = CorrelationFilter.ToString();
                    break;
            }
            return filter;
        }

        /// <summary>
        /// Filter members are compared only for the matching FilterType, so two True rules with
        /// different leftover SQLFilterText are equal. Correlation filters are compared by their
        /// ToString text. A null filter maps to "", which never equals a non-null filter's text,
        /// because that text always starts with "CorrelationFilter: ".
        /// </summary>
        protected bool Equals(ASBRuleInfo other)
        {
            var eq = string.Equals(Name, other.Name) && FilterType == other.FilterType && string.Equals(ActionText, other.ActionText);
            
            if (FilterType == ASBFilterType.SQL)
            {
                eq = eq && string.Equals(SQLFilterText, other.SQLFilterText);
            }

            if (FilterType == ASBFilterType.Correlation)
            {
                var corrStr = CorrelationFilter != null ? CorrelationFilter.ToString() : "";
                var otherCorrStr = other.CorrelationFilter != null ? other.CorrelationFilter.ToString() : "";
                eq = eq && string.Equals(corrStr, otherCorrStr);
            }

            return eq;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact runtime type match, so an instance of a derived type is never
            // equal to a plain ASBRuleInfo.
            if (obj.GetType() != this.GetType()) return false;

            return Equals((ASBRuleInfo) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the same members Equals compares, adding SQL text and correlation text
                // only for their own filter type, so rules that are equal always hash alike. The
                // unchecked block keeps the wrapping multiplications by 397 from throwing.
                var filterTypeHash = ((((Name != null ? Name.GetHashCode() : 0) * 397) ^ (int) FilterType) * 397) ^ (FilterType == ASBFilterType.SQL && SQLFilterText != null ? SQLFilterText.GetHashCode() : 0);

                return ((filterTypeHash * 397) ^ (ActionText != null ? ActionText.GetHashCode() : 0)) * 397 ^ (FilterType == ASBFilterType.Correlation ? (CorrelationFilter != null ? CorrelationFilter.ToString() : "").GetHashCode() : 0);
            }
        }

        public static ASBRuleInfo CreateFromRuleProperties(RuleProperties ruleProperties)
        {
            ASBRuleInfo ruleInfo = new ASBRuleInfo
            {
                Name = ruleProperties.Name
            };
            ASBFilterType bt;
            // TrueRuleFilter and FalseRuleFilter derive from SqlRuleFilter in the Azure SDK. They
            // must therefore be tested before the SqlRuleFilter pattern, or they would be read as
            // SQL rules.
            if (ruleProperties.Filter is TrueRuleFilter)
            {
                bt = ASBFilterType.True;
            }
            else if (ruleProperties.Filter is FalseRuleFilter)
            {
                bt = ASBFilterType.False;
            }
            else if (ruleProperties.Filter is SqlRuleFilter sqlFilter)
            {
                bt = ASBFilterType.SQL;
                ruleInfo.SQLFilterText = sqlFilter.SqlExpression;
            }
            else
            {
                // Every filter not matched above is taken as a correlation filter. Create reads
                // the members of the filter it is given, so this relies on Filter being a
                // CorrelationRuleFilter.
                bt = ASBFilterType.Correlation;
                CorrelationRuleFilter correlationFilter = ruleProperties.Filter as CorrelationRuleFilter;
                ruleInfo.CorrelationFilter = SerializableCorrelationFilter.Create(correlationFilter);
            }

            ruleInfo.FilterType = bt;
            // Only a SqlRuleAction yields text; no action, or an action of any other type, leaves
            // ActionText null.
            ruleInfo.ActionText = (ruleProperties.Action as SqlRuleAction)?.SqlExpression;
            return ruleInfo;
        }

        /// <summary>
        /// Rebuilds SDK options from the fields, the reverse of CreateFromRuleProperties: Label
        /// goes back to Subject, and each stored property is copied into ApplicationProperties.
        /// </summary>
        public CreateRuleOptions GetCreateOptions()
        {
            RuleFilter ruleFilter;
            switch (FilterType)
            {
                case ASBFilterType.True:
                    ruleFilter = new TrueRuleFilter();
                    break;
                case ASBFilterType.False:
                    ruleFilter = new FalseRuleFilter();
                    break;
                case ASBFilterType.SQL:
                    ruleFilter = new SqlRuleFilter(SQLFilterText);
                    break;
                case ASBFilterType.Correlation:
                    var serializableFilter = CorrelationFilter;
                    var correlationRuleFilter = new CorrelationRuleFilter()
                    {
                        ContentType = serializableFilter.ContentType,
                        CorrelationId = serializableFilter.CorrelationId,
                        MessageId = serializableFilter.MessageId,
                        To = serializableFilter.To,
                        ReplyTo = serializableFilter.ReplyTo,
                        Subject = serializableFilter.Label,
                        SessionId = serializableFilter.SessionId,
                        ReplyToSessionId = serializableFilter.ReplyToSessionId,
                    };
                    foreach (var pair in serializableFilter.Properties)
                    {
                        correlationRuleFilter.ApplicationProperties[pair.Key] = pair.Value;
                    }
                    ruleFilter = correlationRuleFilter;
                    break;

                default:
                    // Reached only for a FilterType value outside the four cases handled above.
                    throw new ArgumentOutOfRangeException("Unexpected rule filter type");
            }

            RuleAction ruleAction = null;
            // Null or empty action text means the options carry no action at all.
            if (!string.IsNullOrEmpty(ActionText))
            {
                ruleAction = new SqlRuleAction(ActionText);
            }

            CreateRuleOptions opt = new CreateRuleOptions
            {
                Name = Name,
                Filter = ruleFilter,
                Action = ruleAction
            };

            return opt;
        }
    }
}
