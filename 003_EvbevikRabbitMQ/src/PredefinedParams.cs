/*
 * Builds fixed catalogues of known RabbitMQ arguments: queue declaration arguments and exchange
 * arguments in one static factory, and user and operator policy definitions in another. Each entry
 * is a PredefinedArgName carrying a display name, the key sent to the server, a value type, the
 * queue kinds it applies to and optional allowed values. Each static constructor fills its lists
 * once, before the first read of that factory, and sorts the queue and policy lists by Key. A
 * PredefinedArgName can turn itself into a displayable column that reads the argument from queue
 * data, and ArgDictionaryItem holds one key, value and type triple.
 */
using Evbevik.Common;
using EasyNetQ.Management.Client.Model;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Evbevik.RabbitMQ
{
    // https://www.rabbitmq.com/queues.html

    public static class PredefinedHeaderParamsFactory
    {
        /// <summary>
        /// Filled only by the static constructor; the property getters hand out this same list
        /// instance, so any change made through it is seen by every later caller.
        /// </summary>
        private static List<PredefinedArgName> queueParams = null;
        private static List<PredefinedArgName> exchangesParams = null;

        public static List<PredefinedArgName> QueueParams { get => queueParams; }
        public static List<PredefinedArgName> ExchangeParams { get => exchangesParams; }


        /// <summary>
        /// Runs once, before QueueParams or ExchangeParams is first read; entries are added
        /// unsorted and then ordered by Key, so the insertion order here does not reach callers.
        /// </summary>
        static PredefinedHeaderParamsFactory()
        {
            var paramsList = new List<PredefinedArgName>();
            // Queue argument keys carry the x- prefix used in declaration arguments, and
            // QueueTypeUsing records which queue kinds take each one, for example Classic only for
            // x-queue-version and Stream only for x-max-age.
            paramsList.Add(new PredefinedArgName("Message TTL", "x-message-ttl", RMQArgType.Number, QueueTypeUsing.ClassicOrQuorum));
            paramsList.Add(new PredefinedArgName("Auto expire", "x-expires", RMQArgType.Number, QueueTypeUsing.ClassicOrQuorum));
            paramsList.Add(new PredefinedArgName("Version", "x-queue-version", RMQArgType.Number, QueueTypeUsing.Classic));
            paramsList.Add(new PredefinedArgName("Master locator", "x-queue-master-locator", RMQArgType.String, QueueTypeUsing.Classic));
            paramsList.Add(new PredefinedArgName("Max length (msgs)", "x-max-length", RMQArgType.Number, QueueTypeUsing.ClassicOrQuorum));
            // No queue kind is given, so this entry falls back to the constructor default
            // QueueTypeUsing.All.
            paramsList.Add(new PredefinedArgName("Max length (bytes)", "x-max-length-bytes", RMQArgType.Number));
            // The string array lists the allowed values; entries without one keep PossibleValues
            // null.
            paramsList.Add(new PredefinedArgName("Overflow behavior", "x-overflow", RMQArgType.String, QueueTypeUsing.ClassicOrQuorum, new[] { "drop-head", "reject-publish" }));
            paramsList.Add(new PredefinedArgName("Delivery limit", "x-delivery-limit", RMQArgType.Number, QueueTypeUsing.Quorum));
            paramsList.Add(new PredefinedArgName("Quorum initial group size", "x-quorum-initial-group-size", RMQArgType.Number, QueueTypeUsing.Quorum));
            paramsList.Add(new PredefinedArgName("Quorum queue size", "x-quorum-queue-size", RMQArgType.Number, QueueTypeUsing.Quorum));
            paramsList.Add(new PredefinedArgName("Dead letter exchange", "x-dead-letter-exchange", RMQArgType.String, QueueTypeUsing.ClassicOrQuorum));
            paramsList.Add(new PredefinedArgName("Dead letter routing key", "x-dead-letter-routing-key", RMQArgType.String, QueueTypeUsing.ClassicOrQuorum));
            paramsList.Add(new PredefinedArgName("Single active consumer", "x-single-active-consumer", RMQArgType.Boolean, QueueTypeUsing.ClassicOrQuorum));
            paramsList.Add(new PredefinedArgName("Maximum priority", "x-max-priority", RMQArgType.Number, QueueTypeUsing.Classic));
            paramsList.Add(new PredefinedArgName("Lazy mode", "x-queue-mode", RMQArgType.String, QueueTypeUsing.Classic, new[] { "lazy" }));
            paramsList.Add(new PredefinedArgName("Master locator", "x-queue-master-locator", RMQArgType.String, QueueTypeUsing.Classic));
            paramsList.Add(new PredefinedArgName("Max in memory length", "x-max-in-memory-length", RMQArgType.Number, QueueTypeUsing.Quorum));
            paramsList.Add(new PredefinedArgName("Max in memory bytes", "x-max-in-memory-bytes", RMQArgType.Number, QueueTypeUsing.Quorum));
            // Typed as a string rather than a number, so the column GetDisplayableField builds
            // from it is of type string.
            paramsList.Add(new PredefinedArgName("Max time retention", "x-max-age", RMQArgType.String, QueueTypeUsing.Stream));
            paramsList.Add(new PredefinedArgName("Max segment size in bytes", "x-stream-max-segment-size-bytes", RMQArgType.Number, QueueTypeUsing.Stream));
            paramsList.Add(new PredefinedArgName("Filter size (per chunk) in bytes", "x-stream-filter-size-bytes", RMQArgType.Number, QueueTypeUsing.Stream));

            // ToList copies the sorted sequence into a new list, so the stored list no longer
            // depends on paramsList.
            queueParams = paramsList.OrderBy(pn => pn.Key).ToList();

            // Exchanges get a single known argument, which has no x- prefix and applies to every
            // queue kind by default.
            exchangesParams = new List<PredefinedArgName>()
            {
                new PredefinedArgName("Alternate Exchange", "alternate-exchange", RMQArgType.String),
            };
        }
    }


    /// <summary>
    /// Holds the arguments that can be set in user and operator policies; keys here are bare names
    /// without the x- prefix of queue arguments.
    /// </summary>
    public static class PredefinedPolicyParamsFactory
    {
        private static List<PredefinedArgName> userPolicyParams;
        private static List<PredefinedArgName> operatorPolicyParams;

        /// <summary>
        /// Any PolicyType other than User falls through to the operator list; both results are the
        /// shared lists built once by the static constructor.
        /// </summary>
        public static List<PredefinedArgName> GetPolicyParams(PolicyType policyType)
        {
            if (policyType == PolicyType.User)
            {
                return userPolicyParams;
            }
            else
            {
                return operatorPolicyParams;
            }
        }

        /// <summary>
        /// Builds both lists once, before the first GetPolicyParams call, and sorts each by Key.
        /// </summary>
        static PredefinedPolicyParamsFactory()
        {
            var userParamsList = new List<PredefinedArgName>();

            // Most policy entries omit the queue kind and so default to QueueTypeUsing.All; only
            // the two with allowed values pass it explicitly.
            userParamsList.Add(new PredefinedArgName("Message TTL", "message-ttl", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Auto expire", "expires", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Max length", "max-length", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Max length bytes", "max-length-bytes", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Overflow behavior", "overflow", RMQArgType.String, QueueTypeUsing.All, new[] { "drop-head", "reject-publish" }));
            userParamsList.Add(new PredefinedArgName("Delivery limit", "delivery-limit", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Quorum initial group size", "quorum-initial-group-size", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Quorum queue size", "quorum-queue-size", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Dead letter exchange", "dead-letter-exchange", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Dead letter routing key", "dead-letter-routing-key", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Maximum priority", "max-priority", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Lazy mode", "queue-mode", RMQArgType.String, QueueTypeUsing.All, new[] { "lazy" }));
            userParamsList.Add(new PredefinedArgName("Master locator", "queue-master-locator", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Federation upstream", "federation-upstream", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Federation upstream set", "federation-upstream-set", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Alternate Exchange", "alternate-exchange", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("HA mode", "ha-mode", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("HA params", "ha-params", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("HA sync mode", "ha-sync-mode", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Max bytes", "max-length-bytes", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Max age", "max-age", RMQArgType.String));
            userParamsList.Add(new PredefinedArgName("Max stream segment size", "stream-max-segment-size-bytes", RMQArgType.Number));
            userParamsList.Add(new PredefinedArgName("Max stream filter size", "stream-filter-size-bytes", RMQArgType.Number));

            userPolicyParams = userParamsList.OrderBy(pn => pn.Key).ToList();

            // Operator policies get four numeric limits whose keys also appear in the user list.
            var operatorParamsList = new List<PredefinedArgName>()
            {
                new PredefinedArgName("Message TTL", "message-ttl", RMQArgType.Number),
                new PredefinedArgName("Auto expire", "expires", RMQArgType.Number),
                new PredefinedArgName("Max length", "max-length", RMQArgType.Number),
                new PredefinedArgName("Max length bytes", "max-length-bytes", RMQArgType.Number),
            };

            operatorPolicyParams = operatorParamsList.OrderBy(pn => pn.Key).ToList();
        }
    }

    /// <summary>
    /// Describes one known argument: Name is what is shown, while Key is what is sent to the server
    /// and looked up in queue data.
    /// </summary>
    public class PredefinedArgName
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public object[] PossibleValues { get; set; }
        public RMQArgType Type { get; set; }
        public QueueTypeUsing QueueType { get; set; }


        /// <summary>
        /// The queue kind defaults to All, and possibleValues defaults to null, meaning there is no
        /// list of allowed values.
        /// </summary>
        public PredefinedArgName(string name, string key, RMQArgType type, QueueTypeUsing queueType = QueueTypeUsing.All, object[] possibleValues = null)
        {
            this.Key = key;
            this.Name = name;
            this.Type = type;
            this.PossibleValues = possibleValues;
            this.QueueType = queueType;
        }

        /// <summary>
        /// Maps the argument type to a column type: Number gives int, Boolean gives bool, and
        /// String or List give string. The column is keyed by Key and titled by Name. For each
        /// RMQBaseQueueDataInfo row it calls GetArgumentValueIncludingPolicies with Key, so the
        /// Message TTL entry reads x-message-ttl from each queue.
        /// </summary>
        public DisplayableField GetDisplayableField()
        {
            var fieldType = typeof(string);
            if (this.Type == RMQArgType.Number)
            {
                fieldType = typeof(int);
            }
            else if (this.Type == RMQArgType.Boolean)
            {
                fieldType = typeof(bool);
            }

            return new LambdaField<RMQBaseQueueDataInfo>(Key, Name, fieldType, q =>
            {
                return q.GetArgumentValueIncludingPolicies(Key);
            }, null);
        }

        /// <summary>
        /// The four RMQArgType values, boxed as objects, in the order String, Number, Boolean,
        /// List.
        /// </summary>
        public static readonly object[] AvailableTypes = new object[] { RMQArgType.String, RMQArgType.Number, RMQArgType.Boolean, RMQArgType.List };
    }

    /// <summary>
    /// One argument as key, value and type; Value is an untyped object, so Type is what tells a
    /// reader how to treat it.
    /// </summary>
    public class ArgDictionaryItem
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public RMQArgType Type { get; set; }

        /// <summary>
        /// Leaves Key and Value null and picks String as the type.
        /// </summary>
        public ArgDictionaryItem()
        {
            Type = RMQArgType.String;
        }

        public ArgDictionaryItem(string key, object value, RMQArgType type)
        {
            this.Key = key;
            this.Value = value;
            this.Type = type;
        }
    }
}
