/*
 * Maps queue types to display names, to their owning messaging system, and to coarser types that
 * choose queue-list and message-list behaviour. GetName gives a short label per type,
 * GetMessagingSystemType groups types by system, and GetDescription joins the two. Types absent
 * from a switch fall to its default branch. That means "Queue" for names, None for the messaging
 * system, or the input unchanged for the reducing methods.
 */
using System;
using MessageProxyLib.MQ;

namespace Evbevik.Common
{
    public static class QueueTypeService
    {
        public static string GetName(QueueType queueType)
        {
            switch (queueType)
            {
                case QueueType.Public:
                case QueueType.System:
                case QueueType.Outgoing:
                case QueueType.Journal:
                case QueueType.Subqueue:
                    // These types show their enum name unchanged; for example, Journal gives
                    // "Journal".
                    return queueType.ToString();
                case QueueType.Private:
                case QueueType.RemotePrivate:
                    return "Private";
                case QueueType.AMQTopic:
                case QueueType.ASBTopic:
                    return "Topic";
                case QueueType.ASBSubscription:
                    return "Subscription";
                case QueueType.ASBDeadletter:
                    return "Deadletter";
                case QueueType.ASBScheduled:
                    return "Scheduled";
                case QueueType.ASBDeferred:
                    return "Deferred";
                case QueueType.ASBTransfer:
                    return "Transfer";
                case QueueType.ASBTransferDeadletter:
                    return "Transfer DL";
                case QueueType.RMQExchange:
                    return "Exchange";
                case QueueType.RMQSystemExchange:
                    return "System Exchange";
                // The default covers the plain queue kinds such as AMQQueue, RMQQueue, RMQStream
                // and ASBQueue, all labelled "Queue", as well as NONE.
                default:
                    return "Queue";
            }
        }

        public static string GetNameForMenu(QueueType queueType)
        {
            // Coarser than GetName: only topics, subscriptions and exchanges get their own menu
            // word. Dead-letter, MSMQ and all other types read "Queue".
            switch (queueType)
            {
                case QueueType.AMQTopic:
                case QueueType.ASBTopic:
                    return "Topic";
                case QueueType.ASBSubscription:
                    return "Subscription";
                case QueueType.RMQExchange:
                case QueueType.RMQSystemExchange:
                    return "Exchange";
                default:
                    return "Queue";
            }
        }

        public static QueueType GetLevel2QueueType(QueueType queueType)
        {
            return QueueType.ASBSubscription;
        }

        public static string GetNameForCustomFolder(QueueType queueType)
        {
            // Custom folders use the same labels as GetName; for example, RemotePrivate gives
            // "Private".
            return GetName(queueType);
        }

        public static MessagingSystemType GetMessagingSystemType(QueueType queueType)
        {
            switch (queueType)
            {
                case QueueType.Private:
                case QueueType.Public:
                case QueueType.System:
                case QueueType.Outgoing:
                case QueueType.RemotePrivate:
                case QueueType.Journal:
                case QueueType.Subqueue:
                    return MessagingSystemType.Msmq;
                case QueueType.AMQQueue:
                case QueueType.AMQTopic:
                    return MessagingSystemType.Activemq;
                case QueueType.RMQQueue:
                case QueueType.RMQStream:
                case QueueType.RMQExchange:
                case QueueType.RMQSystemExchange:
                    return MessagingSystemType.Rabbitmq;
                case QueueType.ASBQueue:
                case QueueType.ASBTopic:
                case QueueType.ASBSubscription:
                case QueueType.ASBDeadletter:
                case QueueType.ASBScheduled:
                case QueueType.ASBDeferred:
                case QueueType.ASBTransfer:
                case QueueType.ASBTransferDeadletter:
                    return MessagingSystemType.Azure;
                // NONE and any unlisted type map to MessagingSystemType.None.
                default:
                    return MessagingSystemType.None;
            }
        }

        public static QueueType GetForQueueList(QueueType queueType)
        {
            // For the queue list, Public and Subqueue are treated as Private, and all other types
            // pass through.
            if (queueType == QueueType.Public || queueType == QueueType.Subqueue)
            {
                return QueueType.Private;
            }

            return queueType;
        }

        public static QueueType GetForMessageList(QueueType queueType)
        {
            // Journal, NONE, Public, RemotePrivate and Subqueue become Private. Both dead-letter
            // kinds become ASBDeadletter. Queue, deferred, subscription and topic become ASBQueue,
            // ActiveMQ types become AMQQueue, and RabbitMQ queue and exchanges become RMQQueue.
            // Anything else passes through, so ASBTransferDeadletter gives ASBDeadletter while
            // RMQStream and ASBScheduled stay unchanged.
            if (queueType == QueueType.Journal || queueType == QueueType.NONE || queueType == QueueType.Public
                || queueType == QueueType.RemotePrivate || queueType == QueueType.Subqueue)
            {
                return QueueType.Private;
            }

            if (queueType == QueueType.ASBDeadletter || queueType == QueueType.ASBTransferDeadletter)
            {
                return QueueType.ASBDeadletter;
            }

            if (queueType == QueueType.ASBQueue || queueType == QueueType.ASBDeferred ||
                    queueType == QueueType.ASBSubscription || queueType == QueueType.ASBTopic)
            {
                return QueueType.ASBQueue;
            }

            if (queueType == QueueType.AMQQueue || queueType == QueueType.AMQTopic)
            {
                return QueueType.AMQQueue;
            }

            if (queueType == QueueType.RMQQueue || queueType == QueueType.RMQExchange ||
                queueType == QueueType.RMQSystemExchange)
            {
                return QueueType.RMQQueue;
            }

            return queueType;
        }

        public static QueueType GetMainQueueType(QueueType queueType)
        {
            // RemotePrivate reduces to Private and RMQStream to RMQQueue; all other types are
            // returned unchanged.
            if (queueType == QueueType.RemotePrivate)
                return QueueType.Private;

            if (queueType == QueueType.RMQStream)
                return QueueType.RMQQueue;

            return queueType;
        }

        public static bool IsMsmq(QueueType queueType)
        {
            // True for Private, Public, System, Outgoing, RemotePrivate, Journal and Subqueue.
            return GetMessagingSystemType(queueType) == MessagingSystemType.Msmq;
        }

        public static string GetDescription(QueueType queueType)
        {
            var mst = GetMessagingSystemType(queueType);
            // Types whose messaging system is None, such as QueueType.NONE, throw
            // ArgumentOutOfRangeException here.
            var mstName = mst switch
            {
                MessagingSystemType.Msmq => "MSMQ",
                MessagingSystemType.Activemq => "ActiveMQ",
                MessagingSystemType.Rabbitmq => "RabbitMQ",
                MessagingSystemType.Azure => "Azure SB",
                _ => throw new ArgumentOutOfRangeException()
            };
            // For example, ASBTransferDeadletter gives "Azure SB Transfer DL" and RMQStream gives
            // "RabbitMQ Queue".
            return mstName + " " + GetName(queueType);
        }

        public static bool IsRMQQueueOrStream(QueueType queueType)
        {
            return queueType == QueueType.RMQQueue || queueType == QueueType.RMQStream;
        }
    }
}
