/*
 * Wraps a management-API Vhost model so its name, tracing flag, description, tags and default
 * queue type are read and written through this class, and keeps the vhost's user and operator
 * policies and its connection and queue limits beside it. Policy handling works in two steps. The
 * GetMatching methods pick the highest-priority policy whose regex pattern matches a queue or
 * exchange name. GetAllDefinitions and GetDefinition then merge a chosen user and operator policy,
 * keeping the smaller number when both set the same key. RMQVhostFieldFactory exposes eight of
 * these members as getter/setter fields for generic display and editing.
 */
using System;
using EasyNetQ.Management.Client.Model;
using System.Linq;
using Evbevik.Common;
using System.Text.RegularExpressions;
using RabbitMQ.Client;

namespace Evbevik.RabbitMQ
{
    [Serializable]
    public class RMQVhost
    {
        /// <summary>
        /// Every wrapper property below reads and writes this object, so assigning a different
        /// Vhost changes all of their values at once; it starts as an empty Vhost.
        /// </summary>
        public EasyNetQ.Management.Client.Model.Vhost Vhost = new Vhost();
        public string Name { get => Vhost.Name; set => Vhost.Name = value; }
        public bool Tracing { get => Vhost.Tracing; set => Vhost.Tracing = value; }
        public string Description { get => Vhost.Description; set => Vhost.Description = value; }
        public string[] Tags { get => Vhost.Tags; set => Vhost.Tags = value; }

        public RMQQueueSubtype DefaultQueueType
        {
            get
            {
                // The comparison ignores case under the current culture; any other value,
                // including null, reads as Classic.
                if (string.Equals(Vhost.DefaultQueueType, "quorum", StringComparison.CurrentCultureIgnoreCase)) return RMQQueueSubtype.Quorum;
                if (string.Equals(Vhost.DefaultQueueType, "stream", StringComparison.CurrentCultureIgnoreCase)) return RMQQueueSubtype.Stream;
                return RMQQueueSubtype.Classic;
            }
            // Stores the enum name lowercased, e.g. Quorum becomes "quorum", which the getter maps
            // back to Quorum.
            set { Vhost.DefaultQueueType = value.ToString().ToLower(); }
        }

        public bool AreLimitsAvailable = true;
        public bool AreLimitsLoaded = false;

        public RawPolicy[] UserPolicies;
        public RawPolicy[] OperatorPolicies;
        public bool HasOperatorPolicies = false;

        public int? MaxConnections;
        public int? MaxQueues;


        /// <summary>
        /// Resolves each name to a policy and delegates; a null name, or a name no policy has,
        /// contributes nothing. When a name is given, the matching policy array must already be
        /// set.
        /// </summary>
        public InputArguments GetAllDefinitions(string userPolicyName, string operatorPolicyName)
        {
            RawPolicy userPolicy = null;
            if (userPolicyName != null) userPolicy = UserPolicies.FirstOrDefault(p => p.Name == userPolicyName);
            RawPolicy operatorPolicy = null;
            if (operatorPolicyName != null) operatorPolicy = OperatorPolicies.FirstOrDefault(p => p.Name == operatorPolicyName);
            return GetAllDefinitions(userPolicy, operatorPolicy);
        }

        /// <summary>
        /// User definitions are copied first, then operator definitions are laid over them.
        /// Example: user x-max-length 1000 and operator 500 give 500 as an int; a key found only in
        /// the operator policy is copied unchanged.
        /// </summary>
        public InputArguments GetAllDefinitions(RawPolicy userPolicy, RawPolicy operatorPolicy)
        {
            InputArguments result = new InputArguments();
            if (userPolicy != null)
            {
                foreach (var pair in userPolicy.Definition)
                {
                    result[pair.Key] = pair.Value;
                }
            }

            if (operatorPolicy != null)
            {
                foreach (var pair in operatorPolicy.Definition)
                {
                    if (result.ContainsKey(pair.Key))
                    {
                        // Both values must convert to Int64 when a key is in both policies; a
                        // non-numeric value such as a string throws here.
                        result[pair.Key] = SmallerLimit(result[pair.Key], pair.Value);
                    }
                    else
                    {
                        result[pair.Key] = pair.Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The smaller of two numeric limits, as an int, or as a long when it does not fit one.
        /// </summary>
        private static object SmallerLimit(object userValue, object operatorValue)
        {
            // Convert.ToInt64 rounds fractional numbers to the nearest whole value, so 2.7
            // compares as 3.
            var min = Math.Min(Convert.ToInt64(userValue), Convert.ToInt64(operatorValue));
            return min >= int.MinValue && min <= int.MaxValue ? (object)(int)min : min;
        }

        /// <summary>
        /// Same merge rule as GetAllDefinitions, for one argument: returns null if neither policy
        /// has it, otherwise the user value, the operator value, or the smaller of the two as an
        /// int, or as a long when it does not fit one.
        /// </summary>
        public object GetDefinition(string argumentName, string userPolicyName, string operatorPolicyName)
        {
            RawPolicy userPolicy = null;
            if (userPolicyName != null) userPolicy = UserPolicies.FirstOrDefault(p => p.Name == userPolicyName);
            RawPolicy operatorPolicy = null;
            if (operatorPolicyName != null) operatorPolicy = OperatorPolicies.FirstOrDefault(p => p.Name == operatorPolicyName);
            object definitionInPolicy = null;
            if (userPolicy != null)
            {
                // TryGetValue leaves the value null when the key is missing, so a lone operator
                // value is taken unchanged below.
                userPolicy.Definition.TryGetValue(argumentName, out definitionInPolicy);
            }

            if (operatorPolicy != null)
            {
                if (operatorPolicy.Definition.ContainsKey(argumentName))
                {
                    var operatorValue = operatorPolicy.Definition[argumentName];
                    // A user entry whose stored value is null counts as absent here, so the
                    // operator value replaces it without comparison.
                    if (definitionInPolicy == null)
                    {
                        definitionInPolicy = operatorValue;
                    }
                    else
                    {
                        definitionInPolicy = SmallerLimit(definitionInPolicy, operatorValue);
                    }
                }
            }
            return definitionInPolicy;
        }

        public RawPolicy GetMatchingUserPolicyForQueue(string queueName)
        {
            return GetMatchingPolicyForQueue(queueName, UserPolicies);
        }

        public RawPolicy GetMatchingOperatorPolicyForQueue(string queueName)
        {
            return GetMatchingPolicyForQueue(queueName, OperatorPolicies);
        }

        private RawPolicy GetMatchingPolicyForQueue(string queueName, RawPolicy[] policies)
        {
            if (policies == null)
            {
                return null;
            }

            // Every ApplyTo mode except Exchanges passes. The pattern is unanchored unless it
            // anchors itself, so "orders" also matches "my-orders". On equal Priority the stable
            // sort keeps the earlier array entry first. With no match the result is null.
            return policies.Where(p => p.ApplyTo != ApplyMode.Exchanges && Regex.IsMatch(queueName, p.Pattern)).OrderByDescending(p => p.Priority).FirstOrDefault();
        }

        public RawPolicy GetMatchingUserPolicyForExchange(string exchangeName)
        {
            if (UserPolicies == null)
            {
                return null;
            }

            // Same selection for exchanges, leaving out policies for queues only; only user
            // policies are searched.
            return UserPolicies.Where(p => p.ApplyTo != ApplyMode.Queues && Regex.IsMatch(exchangeName, p.Pattern)).OrderByDescending(p => p.Priority).FirstOrDefault();
        }
    }

    /// <summary>
    /// Each setter casts the boxed value to the declared type, so a value of another type, such as
    /// a boxed long for MaxQueues, throws InvalidCastException. Only three fields carry a
    /// DefaultValue.
    /// </summary>
    public static class RMQVhostFieldFactory
    {
        public static readonly DisplayableField DisplayName = new LambdaField<RMQVhost>("Name", typeof(string), vh => vh.Name, (vh, value) => vh.Name = (string)value);
        public static readonly DisplayableField Description = new LambdaField<RMQVhost>("Description", typeof(string), vh => vh.Description, (vh, value) => vh.Description = (string)value);
        public static readonly DisplayableField Tags = new LambdaField<RMQVhost>("Tags", typeof(string[]), vh => vh.Tags, (vh, value) => vh.Tags = (string[])value);
        public static readonly DisplayableField DefaultQueueType = new LambdaField<RMQVhost>("DefaultQueueType", typeof(RMQQueueSubtype), vh => vh.DefaultQueueType, (vh, value) => vh.DefaultQueueType = (RMQQueueSubtype)value) { DefaultValue = RMQQueueSubtype.Classic };
        public static readonly DisplayableField AreLimitsLoaded = new LambdaField<RMQVhost>("AreLimitsLoaded", typeof(bool), vh => vh.AreLimitsLoaded, (vh, value) => vh.AreLimitsLoaded = (bool)value) { DefaultValue = false };
        public static readonly DisplayableField Tracing = new LambdaField<RMQVhost>("Tracing", typeof(bool), vh => vh.Tracing, (vh, value) => vh.Tracing = (bool)value) { DefaultValue = false };
        public static readonly DisplayableField MaxConnections = new LambdaField<RMQVhost>("MaxConnections", typeof(int?), vh => vh.MaxConnections, (vh, value) => vh.MaxConnections = (int?)value);
        public static readonly DisplayableField MaxQueues = new LambdaField<RMQVhost>("MaxQueues", typeof(int?), vh => vh.MaxQueues, (vh, value) => vh.MaxQueues = (int?)value);

    }
}
