/*
 * Hosts two WCF services, queueing and messaging, over unsecured Net.Tcp on one fixed port, with
 * both endpoints registered on a shared port-sharing listener. Start must create that listener
 * before the hosts, because each endpoint takes its listen address from it. Stop aborts whatever
 * was started and then releases the listener.
 */
using Evbevik.Common.Utils;
using Evbevik.MSMQ.Services.Messaging;
using Evbevik.MSMQ.Services.Queueing;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Evbevik.MSMQ
{
    public class WcfServer : IDisposable
    {
        private const int MaxBufferedMessageSize = 5000000;

        private const int port = 39010;

        private ServiceHost queueingHost;
        private ServiceHost messagingHost;
        // Both hosts share one port, as the Net.Tcp Port Sharing service lets them on Windows; Mono needs the stand-in.
        private NetTcpPortSharing.PortSharingListener portSharing;

        ILogger log = LogFactory.Instance;

        public static string GetQueueingServiceAddress(string machineName)
        {
            return @"net.tcp://" + machineName + ":" + port + @"/queueing";
        }

        public static string GetMessagingServiceAddress(string machineName)
        {
            return @"net.tcp://" + machineName + ":" + port + @"/messaging";
        }

        public void Start()
        {
            log.Info("Starting server on port {0} at {1}", port, Environment.MachineName);
            portSharing = new NetTcpPortSharing.PortSharingListener(port);
            // The queueing host wraps one service object shared by every call. The messaging host
            // is given only the type, which leaves instance creation to WCF.
            queueingHost = StartHost(new ServiceHost(new WCFQueueingService()), typeof(IWCFQueueingService), GetBinding(), GetQueueingServiceAddress("localhost"));
            messagingHost = StartHost(new ServiceHost(typeof(WCFMessageListService)), typeof(IWCFMessageListService), GetBinding(), GetMessagingServiceAddress("localhost"));
            log.Info("Server started");
        }

        private ServiceHost StartHost(ServiceHost host, Type serviceInterfaceType, Binding binding, string address)
        {
            // The endpoint keeps the address that clients use, while the listen URI comes from the
            // port-sharing listener.
            host.AddServiceEndpoint(serviceInterfaceType, binding, address, portSharing.Register(address));
            host.Open();
            return host;
        }

        public void Stop()
        {
            log.Info("Stopping server");
            // Abort tears each host down at once without waiting for calls in progress. The null
            // checks let Stop run before Start or after a Start that failed.
            if (queueingHost != null)
            {
                queueingHost.Abort();
            }
            if (messagingHost != null)
            {
                messagingHost.Abort();
            }
            portSharing?.Dispose();
            log.Info("Server stopped");
        }

        public void Dispose()
        {
            this.Stop();
        }

        public static Binding GetBinding()
        {
            // Security is off, and received messages of up to 5,000,000 bytes are accepted.
            NetTcpBinding b = new NetTcpBinding(SecurityMode.None);
            b.MaxReceivedMessageSize = MaxBufferedMessageSize;
            return b;
        }
    }
}
