/*
 * Builds display fields that read values from an RMQBinding through lambdas, and picks which of
 * them to show for a given context. Destination Type and Routing Key carry a setter; the other
 * fields pass null and have none. For an exchange's bindings the column set depends on the
 * exchange type. For a queue's bindings the source exchange is shown instead of the destination.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Services;

namespace Evbevik.RabbitMQ
{
    public class RMQBindingFieldFactory
    {
        /// <summary>
        /// The null last argument means no setter, so this field has no write path.
        /// </summary>
        public static readonly Evbevik.Common.DisplayableField Source =
            new LambdaField<RMQBinding>("Source", typeof (string), b => b.Source, null);
        public static readonly Evbevik.Common.DisplayableField Destination =
            new LambdaField<RMQBinding>("Destination", typeof (string), b => b.Destination, null);
        public static readonly Evbevik.Common.DisplayableField DestinationType =
            new LambdaField<RMQBinding>("Destination Type", typeof(RMQDestinationType), b => b.DestinationType, (b, value) => b.DestinationType = (RMQDestinationType)value);
        public static readonly Evbevik.Common.DisplayableField RoutingKey =
            new LambdaField<RMQBinding>("Routing Key", typeof(string), b => b.RoutingKey, (b, value) => b.RoutingKey = (string)value);
        /// <summary>
        /// Shows the binding arguments dictionary as a single string.
        /// </summary>
        public static readonly Evbevik.Common.DisplayableField Arguments =
            new LambdaField<RMQBinding>("Arguments", typeof(string), b => DictionaryToStringConverter<object>.Convert(b.Arguments), null);

        /// <summary>
        /// Fanout and headers exchanges do not route on the routing key, so that column is dropped
        /// for them. Every other exchange type falls through to the four-field set. A new array is
        /// built on each call.
        /// </summary>
        public static DisplayableField[] GetFieldsForExchangeType(RMQExchangeType exchangeType)
        {
            if (exchangeType == RMQExchangeType.Fanout || exchangeType == RMQExchangeType.Headers)
                return new DisplayableField[] { Destination, DestinationType, Arguments };

            return new DisplayableField[] { Destination, DestinationType, RoutingKey, Arguments };

        }

        /// <summary>
        /// For the bindings of a queue the queue is the destination, so the source is shown.
        /// </summary>
        public static DisplayableField[] GetFieldsForQueue()
        {
            // Destination and Destination Type are left out, because for a queue's own bindings
            // they would name that same queue on every row.
            return new DisplayableField[] { Source, RoutingKey, Arguments };
        }

    }
}
