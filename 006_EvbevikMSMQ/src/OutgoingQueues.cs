/*
 * Lists a machine's outgoing MSMQ queues and wraps each one in a proxy. LoadOutgoingQueues asks
 * MSMQProxy for the queue paths and opens each one as a "FormatName:" queue in receive-and-admin
 * mode. It then sorts the proxies with MqComparer. Each proxy keeps that format name for sending
 * and reopens the queue in receive-and-admin mode whatever mode is requested.
 */
using System.Messaging;
using Evbevik.MSMQ.Utils;

namespace Evbevik.MSMQ;

public class OutgoingQueues
{
    private string machineName;
    private bool   isLocalMachine;

    public OutgoingQueues(string machineName)
    {
        this.machineName = machineName;
        // Locality is decided once here and given to every proxy this instance creates.
        isLocalMachine   = !RemoteMSMQUtil.IsRemoteMachine(machineName);
    }

    public OutgoingQueueProxy[] LoadOutgoingQueues()
    {
        var queues = MSMQProxy.GetOutgoingQueues(machineName);

        // Stays null when MSMQProxy returns no list, so callers get null rather than an empty
        // array.
        OutgoingQueueProxy[] proxyQueues = null;

        if (queues != null)
        {
            proxyQueues = new OutgoingQueueProxy[queues.Count];
            for (var i = 0; i < queues.Count; i++)
            {
                var    queuePath = queues[i];
                string queueFormat;

                // The prefix turns the returned path into a format name that MessageQueue can
                // open.
                queueFormat = "FormatName:" + queuePath;
                var queue = new MessageQueue(queueFormat, QueueAccessMode.ReceiveAndAdmin);
                proxyQueues[i] = new OutgoingQueueProxy(queue, queueFormat, queuePath, machineName, isLocalMachine);
            }

            System.Array.Sort(proxyQueues, new MqComparer());
        }

        return proxyQueues;
    }
}

public class OutgoingQueueProxy : QueueProxy
{
    private string sendingQueueFormat;

    public OutgoingQueueProxy(MessageQueue receivingQueue, string sendingQueueFormat, string queuePath,
        string         machineName, bool isLocal) : base(receivingQueue, queuePath,
        false,
        machineName, queuePath, queuePath)
    {
        this.sendingQueueFormat = sendingQueueFormat;
        isLocalQueue            = isLocal;
    }

    public override bool CanReadProperties => false;

    public bool IsLocal => isLocalQueue;

    public string OutgoingQueueFormat => sendingQueueFormat;

    public override MessageQueue CreateQueue(QueueAccessMode accessMode)
    {
        // Ignores the requested mode and always opens in receive-and-admin mode.
        return base.CreateQueue(QueueAccessMode.ReceiveAndAdmin);
    }

    protected override MessageQueue CreateSendingQueue()
    {
        // Sends go through the stored "FormatName:" string in send-only mode.
        return new MessageQueue(sendingQueueFormat, QueueAccessMode.Send);
    }

    /// <summary>
    /// Builds the count lookup key from the inherited queueName field.
    /// </summary>
    protected override string CountPath => "Queue=" + queueName;
}
