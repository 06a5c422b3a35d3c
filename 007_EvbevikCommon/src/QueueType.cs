namespace Evbevik.Common
{
    /// <summary>
    /// Kinds of queues and folders of every messaging system. Names that several parts spell
    /// differently for one kind share a value; the first name of such a group is the one saved.
    /// Unknown, Undefined and NONE mean that no type is set.
    /// </summary>
    public enum QueueType
    {
        Unknown = 0,
        Undefined = Unknown,
        NONE = Unknown,

        // MSMQ
        Private,
        Public,
        Outgoing,
        System,
        Journal,
        Subqueue,
        RemotePrivate,
        PrivateRemote = RemotePrivate,
        PrivateQueues,
        Queues,
        PublicQueues,
        SystemQueues,
        OutgoingQueues,
        Connection,
        Inbox,
        Acknowledgment,

        // ActiveMQ
        AMQQueue,
        queue = AMQQueue,
        AMQTopic,
        topic = AMQTopic,

        // RabbitMQ
        RMQQueue,
        PlainRMQQueue = RMQQueue,
        RMQStream,
        RMQExchange,
        EXCHANGE = RMQExchange,
        Exchange = RMQExchange,
        RabbitMQExchange = RMQExchange,
        RMQUserExchange = RMQExchange,
        RMQSystemExchange,
        RMQExternalExchange,
        RMQPipeExchange,
        RMQSubscription,
        Vhost,
        DataCube,

        // Azure Service Bus
        ASBQueue,
        AzureSB_Queue = ASBQueue,
        ASBTopic,
        AzureSB_Topic = ASBTopic,
        ASBSubscription,
        AzureSB_Subscription = ASBSubscription,
        Subscription = ASBSubscription,
        ASBDeadletter,
        AzureSB_Deadletter = ASBDeadletter,
        DeadLetter = ASBDeadletter,
        Deadletter = ASBDeadletter,
        ASBScheduled,
        AzureSB_Scheduled = ASBScheduled,
        Scheduled = ASBScheduled,
        ScheduledMessage = ASBScheduled,
        ASBDeferred,
        AzureSB_Deferred = ASBDeferred,
        Deferred = ASBDeferred,
        ASBTransfer,
        AzureSB_Transfer = ASBTransfer,
        ASBTransferDeadletter,
        AzureSB_TransferDeadletter = ASBTransferDeadletter,
        DeferredDeadletter = ASBTransferDeadletter,
        UngroupedSessionsQueue,
        UngroupedSessionsSubscription,
        QueuingGroup,
        TopicGroup,

        // Service Bus and ActiveMQ
        Queue,
        Topic,

        // Kafka
        KafTopic,
        KafPartition
    }
}
