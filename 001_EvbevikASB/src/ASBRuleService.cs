/*
 * Converts subscription rules both ways between the app's serializable ASBRuleInfo form and the
 * Service Bus RuleDescription type, and parses a subscription's stored rule JSON.
 * CreateRuleDescription builds the broker object that is sent when a rule is added.
 * CreateFromRuleDescription turns broker rules back into ASBRuleInfo so they can be compared with,
 * or shown beside, edited rules. All members are static and keep no state.
 */
using Microsoft.ServiceBus.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.ASB
{
    internal class ASBRuleService
    {
        /// <summary>
        /// Returns null, not an empty list, when the subscription has no stored RulesJson.
        /// Otherwise the text must be a JSON array, and JArray.Parse throws on anything else.
        /// </summary>
        public static List<ASBRuleInfo> GetRules(ASBSubscriptionInfo subscription)
        {
            List<ASBRuleInfo> ruleInfos = null;
            if (subscription.RulesJson != null)
            {
                ruleInfos = JArray.Parse(subscription.RulesJson).ToObject<IEnumerable<ASBRuleInfo>>().ToList();
            }

            return ruleInfos;
        }

        public static RuleDescription CreateRuleDescription(ASBRuleInfo ruleInfo)
        {
            Filter filter = null;
            switch (ruleInfo.FilterType)
            {
                case ASBFilterType.True:
                    filter = new TrueFilter();
                    break;
                case ASBFilterType.False:
                    filter = new FalseFilter();
                    break;
                case ASBFilterType.Sql:
                    // An empty SQL filter becomes 1=1, which matches every message. The default is
                    // written back into ruleInfo, so the caller's object changes too.
                    if (string.IsNullOrEmpty(ruleInfo.SQLFilterText))
                    {
                        ruleInfo.SQLFilterText = "1=1";
                    }

                    filter = new SqlFilter(ruleInfo.SQLFilterText);

                    break;
                case ASBFilterType.Correlation:
                    CorrelationFilter corrFilter = new CorrelationFilter();
                    Common.Utils.ReflectionUtil.CopyObjWithFieldsToObjWithProps(ruleInfo.CorrelationFilter, corrFilter);
                    // After the reflective copy, Properties is cleared and refilled entry by
                    // entry, so the filter's property dictionary ends up holding exactly the
                    // source entries under the same keys.
                    corrFilter.Properties.Clear();
                    foreach (KeyValuePair<string, object> prop in ruleInfo.CorrelationFilter.Properties)
                    {
                        corrFilter.Properties[prop.Key] = prop.Value;
                    }

                    filter = corrFilter;

                    break;
            }

            RuleDescription ruleDesc = new RuleDescription(ruleInfo.Name, filter);
            // A rule without action text gets no action, so CreateFromRuleDescription maps it back
            // to a null ActionText.
            if (!string.IsNullOrEmpty(ruleInfo.ActionText))
            {
                ruleDesc.Action = new SqlRuleAction(ruleInfo.ActionText);
            }

            return ruleDesc;
        }

        public static ASBRuleInfo CreateFromRuleDescription(RuleDescription ruleDescription)
        {
            ASBRuleInfo ruleInfo = new ASBRuleInfo
            {
                Name = ruleDescription.Name,
            };

            ASBFilterType filterType;

            // TrueFilter and FalseFilter derive from SqlFilter in this library. They must be
            // tested before the SqlFilter case, or they would be read back as Sql rules.
            if (ruleDescription.Filter is TrueFilter)
            {
                filterType = ASBFilterType.True;
            }
            else if (ruleDescription.Filter is FalseFilter)
            {
                filterType = ASBFilterType.False;
            }
            else if (ruleDescription.Filter is SqlFilter sqlFilter)
            {
                filterType = ASBFilterType.Sql;
                ruleInfo.SQLFilterText = sqlFilter.SqlExpression;
            }
            else
            {
                // Anything that is not one of the three SQL-based filters is taken as a
                // correlation filter.
                filterType = ASBFilterType.Correlation;
                CorrelationFilter corrFilter = ruleDescription.Filter as CorrelationFilter;
                SerializableCorrelationFilter serializableFilter = new SerializableCorrelationFilter();
                Common.Utils.ReflectionUtil.CopyObjWithPropsToObjWithFields(corrFilter, serializableFilter);
                serializableFilter.Properties.Clear();
                foreach (var prop in corrFilter.Properties)
                {
                    serializableFilter.Properties[prop.Key] = prop.Value;
                }

                ruleInfo.CorrelationFilter = serializableFilter;
            }

            ruleInfo.FilterType = filterType;

            ruleInfo.ActionText = (ruleDescription.Action as SqlRuleAction)?.SqlExpression;

            return ruleInfo;
        }
    }
}
