/*
 * Async callback taking the receiver and one message it received.
 */
using Azure.Messaging.ServiceBus;
using System.Threading.Tasks;
using Evbevik.ASB.Internal;

namespace Evbevik.ASB.Internal
{
    public delegate Task ASBReceiverMessageAction(ServiceBusReceiver receiver, ServiceBusReceivedMessage message);
}
