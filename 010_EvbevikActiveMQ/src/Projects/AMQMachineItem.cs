using System;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.ActiveMQ.Projects
{
    /// <summary>
    /// An ActiveMQ broker, reached through its JMX over HTTP (Jolokia) at Host:Port; without a
    /// Host the machine name is the host. Username and Password are a user of the broker's web
    /// console, which a stock broker asks for.
    /// </summary>
    [Serializable]
    public class AMQMachineItem : MachineItem
    {
        public string Host;
        public string Username;
        public string Password;
        public int Port = 8161;
        public string JolokiaPath = "/api/jolokia";

        public AMQLoadedMachine AMQLoadedMachine => LoadedMachine as AMQLoadedMachine;

        public override string UserFriendlyName => string.Format("{0} (ActiveMQ)", base.UserFriendlyName);

        public override string StatusBarDescription => "ActiveMQ";

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.ActiveMQ;

        public override string GetConnectionDescription() => "ActiveMQ";

        public string JolokiaUrl => "http://" + (Host ?? MachineName) + ":" + Port + JolokiaPath;
    }
}
