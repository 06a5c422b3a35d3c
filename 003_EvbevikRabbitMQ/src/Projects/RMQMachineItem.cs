using System;
using System.Xml.Serialization;
using Evbevik.Common;
using EasyNetQ.Management.Client;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Projects
{
    /// <summary>
    /// A RabbitMQ server: AMQP for messages, the management API for everything else, the stream
    /// port for stream queues.
    /// </summary>
    [Serializable]
    public class RMQMachineItem : MachineItem
    {
        public string Username;
        public string Password;
        public bool UseTls;
        public int AmqpPort = 5672;
        public int ManagementPort = 15672;
        public int StreamPort = 5552;
        public RMQManagementTLS ManagementTLS = RMQManagementTLS.SameAsAMQP;
        /// <summary>
        /// When set, only this vhost is loaded.
        /// </summary>
        public string VHostToDisplay;

        [XmlIgnore] public bool SupportsQuorumQueues;
        [XmlIgnore] public bool SupportsStreams;

        /// <summary>
        /// The management client always goes through HttpClient here.
        /// </summary>
        public static bool UseHttpClient = true;

        public RMQMachineItem()
        {
        }

        public RMQLoadedMachine RMQLoadedMachine => (RMQLoadedMachine)LoadedMachine;

        public ManagementClient CreateManagementClient()
        {
            bool tls = ManagementTLS == RMQManagementTLS.SameAsAMQP ? UseTls : ManagementTLS == RMQManagementTLS.On;
            return new ManagementClient((tls ? "https://" : "http://") + MachineName, Username, Password, ManagementPort);
        }

        public override string UserFriendlyName => string.Format("{0} (RabbitMQ)", base.UserFriendlyName);

        public override string StatusBarDescription => "RabbitMQ";

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.RabbitMQ;

        public override string GetConnectionDescription() => "RabbitMQ";
    }
}
