/*
 * Holds the display and refresh settings for each messaging system and builds a default set for
 * each available system type. The dictionary overload calls the per-type overload for every entry
 * of MessagingSystemTypes.AvailableTypes, so any available type without a case here makes it
 * throw.
 */
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.GUI.Shared.Settings
{
    public class MessagingSystemSpecificSettings
    {
        /// <summary>
        /// Left at 0 unless it is set; every default built below sets it.
        /// </summary>
        public int NumberOfDisplayedMessages;
        public bool AutoRefreshMessages = true;
        /// <summary>
        /// Both intervals stay at 10 in every default below, since no case overrides them.
        /// </summary>
        public int MessagesRefreshInterval = 10;
        public bool AutoRefreshQueues = true;
        public int QueuesRefreshInterval = 10;

        public static SerializableDictionary<MessagingSystemType, MessagingSystemSpecificSettings> CreateDefault()
        {
            SerializableDictionary<MessagingSystemType, MessagingSystemSpecificSettings> settings =
                new SerializableDictionary<MessagingSystemType, MessagingSystemSpecificSettings>();
            foreach (MessagingSystemType systemType in MessagingSystemTypes.AvailableTypes)
            {
                settings[systemType] = CreateDefault(systemType);
            }

            return settings;
        }

        public static MessagingSystemSpecificSettings CreateDefault(MessagingSystemType systemType)
        {
            switch (systemType)
            {
                case MessagingSystemType.Local:
                case MessagingSystemType.Global:
                    // Local and Global keep both auto-refresh flags on and show 1000 messages.
                    return new MessagingSystemSpecificSettings() {NumberOfDisplayedMessages = 1000};

                case MessagingSystemType.ActiveMQ:
                case MessagingSystemType.RabbitMQ:
                case MessagingSystemType.Kaf:
                    // ActiveMQ, RabbitMQ, Kafka and ServiceBus show 100 messages and turn off message auto-refresh,
                    // while queue auto-refresh stays on.
                    return new MessagingSystemSpecificSettings() {NumberOfDisplayedMessages = 100, AutoRefreshMessages = false, AutoRefreshQueues = true};

                case MessagingSystemType.ServiceBus:
                    return new MessagingSystemSpecificSettings() {NumberOfDisplayedMessages = 100, AutoRefreshMessages = false, AutoRefreshQueues = true};

                // An unknown type is an error; there is no fallback default.
                default:
                    throw new UnhandledMessagingSystemTypeException(systemType);
            }
        }
    }
}
