/*
 * Stores the connection settings for one Kafka cluster and turns them into Confluent.Kafka client
 * configurations. The admin, consumer and producer configs all pass through ConfigureClient, so
 * broker addresses, SASL settings and client id are set the same way for each. Only the consumer
 * adds its own group and offset settings before that shared step.
 */
using Evbevik.Common;
using Confluent.Kafka;
using MessageProxyLib.MQ;
using System.Linq;
using System;

namespace Evbevik.Kafka
{
    [Serializable]
    public class KafMachineItem : MachineItem
    {
        public string ZookeeperHost;
        /// <summary>
        /// A value above zero is appended as the port to every broker name. Zero or less leaves
        /// each name as written, so names may carry their own port.
        /// </summary>
        public int BrokersPort;
        /// <summary>
        /// Host names of the brokers. ConfigureClient reads this array, so it must be set before
        /// any config or producer is built.
        /// </summary>
        public string[] Brokers;
        public bool UseZookeeper = true;
        public int ZookeeperPort = 2181;
        public string Username;
        public string Password;
        public SecurityProtocol SecurityProtocol = SecurityProtocol.SaslSsl;
        public SaslMechanism SaslMechanism = SaslMechanism.ScramSha512;
        public KafMachineItem()
        {
        }

        public override string UserFriendlyName => string.Format("{0} (Kafka)", base.UserFriendlyName);

        public override string StatusBarDescription
        {
            get
            {
                return "Kafka";
            }
        }

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.Kaf;

        public override string GetConnectionDescription() => "Kafka";

        public AdminClientConfig GetAdminClientConfig()
        {
            AdminClientConfig retVal = new AdminClientConfig();
            ConfigureClient(retVal);
            return retVal;
        }

        public ConsumerConfig GetConsumerConfig()
        {
            // Offsets are neither stored nor committed automatically, so browsing does not move
            // the group's position. A partition with no committed offset starts at its earliest
            // message.
            ConsumerConfig retVal = new ConsumerConfig
            {
                GroupId = "jvorceif-QueueExplorer",
                EnableAutoOffsetStore = false,
                EnableAutoCommit = false,
                AutoOffsetReset = AutoOffsetReset.Earliest
            };
            ConfigureClient(retVal);
            return retVal;
        }

        public IProducer<string, byte[]> CreateProducer()
        {
            var producerConfig = new ProducerConfig();
            ConfigureClient(producerConfig);
            return new ProducerBuilder<string, byte[]>(producerConfig).Build();
        }

        private void ConfigureClient(ClientConfig config)
        {
            // With BrokersPort 9092, brokers a and b become "a:9092,b:9092"; with 0 they stay
            // "a,b".
            var brokers = Brokers.Select(br => 
                BrokersPort > 0 ? $"{br}:{BrokersPort}" : br);

            config.BootstrapServers = string.Join(",", brokers.ToArray());
            config.SaslMechanism = SaslMechanism;
            config.SecurityProtocol = SecurityProtocol;
            config.SaslUsername = Username;
            config.SaslPassword = Password;
            config.ClientId = "QueueExplorer";
        }
    }
}
