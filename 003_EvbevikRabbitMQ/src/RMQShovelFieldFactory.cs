/*
 * Defines the columns shown for RabbitMQ shovels, each a LambdaField that pulls one value from a
 * Shovel, and returns them in a fixed order through GetAvailableFields. The protocol columns turn
 * the raw protocol name into a readable label. The source and destination columns pick between an
 * exchange, a queue or a dynamic-shovel address, depending on the protocol.
 */
using System;
using Evbevik.Common;
using EasyNetQ.Management.Client.Model;

namespace Evbevik.RabbitMQ
{

    public static class RMQShovelFieldFactory
    {

        /// <summary>
        /// Creates a new array on each call, listing the shared static field objects in display
        /// order.
        /// </summary>
        public static DisplayableField[] GetAvailableFields()
        {
            var fieldList = new DisplayableField[] {
                Name, Type, State, SrcProtocol, SrcUri, SrcQueue, DestProtocol, DestUri, DestQueue, Timestamp };
            return fieldList;
        }

        public const string AMQP091 = "amqp091";
        public const string AMQP10 = "amqp10";

        public const string AMQP091_FRIENDLY = "AMQP 0.9.1";
        public const string AMQP10_FRIENDLY = "AMQP 1.0";


        /// <summary>
        /// Only an exact match with amqp091 gives the 0.9.1 label; every other value, null
        /// included, is shown as AMQP 1.0.
        /// </summary>
        private static string GetUserFriendlyProtocol(string protocol)
        {
            if (protocol == AMQP091)
            {
                return AMQP091_FRIENDLY;
            }
            else
            {
                return AMQP10_FRIENDLY;
            }
        }


        public static readonly DisplayableField Name = new LambdaField<Shovel>("Name", typeof(string),
            p => p.Name);

        public static readonly DisplayableField Timestamp = new LambdaField<Shovel>("Timestamp", typeof(DateTime),
            p => p.Timestamp);

        public static readonly DisplayableField Type = new LambdaField<Shovel>("Type", typeof(ShovelType),
            p => p.Type);

        public static readonly DisplayableField State = new LambdaField<Shovel>("State", typeof(ShovelState),
            p => p.State);

        public static readonly DisplayableField SrcUri = new LambdaField<Shovel>("Src Uri", typeof(string),
            p => p.SrcUri);


        public static readonly DisplayableField SrcProtocol = new LambdaField<Shovel>("Src Protocol", typeof(string),
            p => GetUserFriendlyProtocol(p.SrcProtocol));

        /// <summary>
        /// For AMQP 0.9.1 an exchange takes precedence over a queue and gets a suffix, so an
        /// exchange named orders shows as orders (exchange). For other protocols the address comes
        /// from DynamicShovelData, or is null when that is missing.
        /// </summary>
        public static readonly DisplayableField SrcQueue = new LambdaField<Shovel>("Src Queue", typeof(string),
            p =>
            {
                if (p.SrcProtocol == AMQP091)
                {
                    return p.SrcExchange != null ? p.SrcExchange + " (exchange)" : p.SrcQueue;
                }
                else
                {
                    return p.DynamicShovelData?.SrcAddress;
                }
            });


        public static readonly DisplayableField DestUri = new LambdaField<Shovel>("Dest Uri", typeof(string),
            p => p.DestUri);


        public static readonly DisplayableField DestProtocol = new LambdaField<Shovel>("Dest Protocol", typeof(string),
            p => GetUserFriendlyProtocol(p.DestProtocol));

        /// <summary>
        /// Makes the same choice as the source column, applied to the destination exchange, queue
        /// and address.
        /// </summary>
        public static readonly DisplayableField DestQueue = new LambdaField<Shovel>("Dest Queue", typeof(string),
            p =>
            {
                if (p.DestProtocol == AMQP091)
                {
                    return p.DestExchange != null ? p.DestExchange + " (exchange)" : p.DestQueue;
                }
                else
                {
                    return p.DynamicShovelData?.DestAddress;
                }
            });

    }
}
