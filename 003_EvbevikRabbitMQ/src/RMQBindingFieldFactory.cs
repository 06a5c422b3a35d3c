using Evbevik.Common;
using Evbevik.Common.Utils;
using EasyNetQ.Management.Client.Model;

namespace Evbevik.RabbitMQ
{
    /// <summary>
    /// Column definitions for the bindings of one exchange; which ones apply depends on the
    /// exchange type.
    /// </summary>
    public class RMQBindingFieldFactory
    {
        public static readonly Evbevik.Common.DisplayableField Destination =
            new LambdaField<Binding>("Destination", typeof (string), b => b.Destination, null);
        public static readonly Evbevik.Common.DisplayableField DestinationType =
            new LambdaField<Binding>("Destination Type", typeof(string), b => b.DestinationType, null);
        public static readonly Evbevik.Common.DisplayableField RoutingKey =
            new LambdaField<Binding>("Routing Key", typeof(string), b => b.RoutingKey, null);
        /// <summary>
        /// Shows the binding arguments dictionary as a single string, using the string-typed
        /// converter.
        /// </summary>
        public static readonly Evbevik.Common.DisplayableField Arguments =
            new LambdaField<Binding>("Arguments", typeof(string), b => DictionaryToStringConverter<string>.Convert(b.Arguments), null);

        public static DisplayableField[] GetFieldsForExchangeType(RMQExchangeType exchangeType)
        {
            // Fanout and headers exchanges have no routing-key column, so it is left out for those
            // two types.
            if (exchangeType == RMQExchangeType.Fanout || exchangeType == RMQExchangeType.Headers)
                return new DisplayableField[] { Destination, DestinationType, Arguments };

            return new DisplayableField[] { Destination, DestinationType, RoutingKey, Arguments };

        }

    }
}
