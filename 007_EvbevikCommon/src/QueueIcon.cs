namespace Evbevik.Common
{
    /// <summary>
    /// Icons of the navigation tree. The *Opened icons are the expanded forms of the folders.
    /// </summary>
    public enum QueueIcon
    {
        /// <summary>
        /// Members take their numbers from their order, starting at 0, so inserting or reordering
        /// one renumbers every later member wherever a number rather than a name is kept.
        /// </summary>
        QueueIcon,
        Computer,
        Folder,
        FolderOpened,
        FolderPrivate,
        FolderPrivateOpened,
        FolderOutgoing,
        FolderOutgoingOpened,
        FolderCustom,
        FolderCustomOpened,
        Policies,
        Shovel,
        VirtualHost,
        Topic,
        Queue,
        QueuePartitioned,
        QueueSessionPartitioned,
        QueueSessions,
        AzureSB_Queue,
        AzureSB_QueuePartioned,
        AzureSB_QueuePartionedSessions,
        AzureSB_QueueSessions,
        AzureSB_Topic,
        AzureSB_TopicPartioned,
        AzureSB_SubscriptionNoSessions,
        AzureSB_SubscriptionSessions,
        AzureSB_Deadletter,
        AzureSB_Scheduled,
        AzureSB_Deferred,
        CriticalQueue,
        NonTransactionalQueue,
        OutgoingQueue,
        RegularJournalQueue,
        RegularQueue,
        Subqueue,
        TransactionalQueue,
        LocalSubgroup,
        Partition,
        ActiveMQBlind,
        ActiveMQTopicBlind,
        ERROR,
        QUEUE_CLASSIC,
        hub
    }
}
