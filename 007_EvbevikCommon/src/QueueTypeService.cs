/*
 * Maps the single queue type enum, which spans MSMQ, ActiveMQ, RabbitMQ, Azure Service Bus and
 * Kafka, to display names and to its messaging system. It also maps each type to the type whose
 * handling it shares in queue lists and message lists. GetDescription and IsMsmq both rely on
 * GetMessagingSystemType. A type without a case there makes GetDescription throw.
 */
using System;
using MessageProxyLib.MQ;

namespace Evbevik.Common
{
    public static class QueueTypeService
    {
        /// <summary>
        /// MSMQ private queues, local or remote, read "Private", and the other listed MSMQ types
        /// keep their enum names. Broker types get short names such as "Topic" or "Transfer DL".
        /// Anything unlisted, such as AMQQueue, RMQQueue or RMQStream, reads "Queue".
        /// </summary>
        public static string GetName(QueueType queueType)
        {
            switch (queueType)
            {
                case QueueType.RemotePrivate:
                case QueueType.Private:
                    return "Private";
                case QueueType.Public:
                case QueueType.System:
                case QueueType.Outgoing:
                case QueueType.Journal:
				case QueueType.Subqueue:
					return queueType.ToString();
	            case QueueType.AMQTopic:
	            case QueueType.ASBTopic:
	            case QueueType.KafTopic:
		            return "Topic";
	            case QueueType.KafPartition:
		            return "Partition";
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
				default:
                    return "Queue";
            }
        }

        /// <summary>
        /// A shorter label set for menus. Only ActiveMQ and Service Bus topics read "Topic", and
        /// both RabbitMQ exchange kinds read "Exchange". Every other type, Kafka ones included,
        /// reads "Queue".
        /// </summary>
        public static string GetNameForMenu(QueueType queueType)
        {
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

        /// <summary>
        /// Returns ASBSubscription whatever type is passed in.
        /// </summary>
        public static QueueType GetLevel2QueueType(QueueType queueType)
        {
            return QueueType.ASBSubscription;
        }

        /// <summary>
        /// Uses the same names as GetName, so ASBTopic gives "Topic".
        /// </summary>
        public static string GetNameForCustomFolder(QueueType queueType)
        {
            return GetName(queueType);
        }

        /// <summary>
        /// Undefined, and any value without a case here, gives Unknown.
        /// </summary>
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
                    return MessagingSystemType.MSMQ;
                case QueueType.AMQQueue:
                case QueueType.AMQTopic:
                    return MessagingSystemType.AMQ;
                case QueueType.RMQQueue:
				case QueueType.RMQStream:
				case QueueType.RMQExchange:
					case QueueType.RMQSystemExchange:
                    return MessagingSystemType.RabbitMQ;
                case QueueType.ASBQueue:
                case QueueType.ASBTopic:
                case QueueType.ASBSubscription:
                case QueueType.ASBDeadletter:
                case QueueType.ASBScheduled:
                case QueueType.ASBDeferred:
                case QueueType.ASBTransfer:
                case QueueType.ASBTransferDeadletter:
                    return MessagingSystemType.ASBMessaging;
                case QueueType.KafTopic:
                case QueueType.KafPartition:
                    return MessagingSystemType.Kaf;
                case QueueType.Undefined:
                default:
                    return MessagingSystemType.Unknown;
            }
        }

        /// <summary>
        /// Public queues and subqueues are listed like private ones, and every other type is
        /// returned unchanged.
        /// </summary>
        public static QueueType GetForQueueList(QueueType queueType)
        {
            if (queueType == QueueType.Public || queueType == QueueType.Subqueue)
                return QueueType.Private;
            return queueType;
        }

        /// <summary>
        /// Folds each type onto the one whose message list it uses, checked in this order. Journal,
        /// Undefined, Public, RemotePrivate and Subqueue become Private. Both dead-letter kinds
        /// become ASBDeadletter. Service Bus queue, deferred, subscription and topic become
        /// ASBQueue. ActiveMQ queue and topic become AMQQueue. RabbitMQ queue and both exchange
        /// kinds become RMQQueue. The rest, such as ASBScheduled, RMQStream or the Kafka types,
        /// come back unchanged.
        /// </summary>
        public static QueueType GetForMessageList(QueueType queueType)
        {
            var q1 = queueType == QueueType.Journal
                     || queueType == QueueType.Undefined
                     || queueType == QueueType.Public
                     || queueType == QueueType.RemotePrivate
					 || queueType == QueueType.Subqueue;

            if (q1) return QueueType.Private;

            var q3 = queueType == QueueType.ASBDeadletter
                     || queueType == QueueType.ASBTransferDeadletter;
            if (q3)
                return QueueType.ASBDeadletter;

            var q2 = queueType == QueueType.ASBQueue
                     || queueType == QueueType.ASBDeferred
                     || queueType == QueueType.ASBSubscription
                     || queueType == QueueType.ASBTopic;

            if (q2)
                return QueueType.ASBQueue;

            
			if (queueType == QueueType.AMQQueue || queueType == QueueType.AMQTopic)
                return QueueType.AMQQueue;

	        if (queueType == QueueType.RMQQueue
		        || queueType == QueueType.RMQExchange
		        || queueType == QueueType.RMQSystemExchange)
		        return QueueType.RMQQueue;
			
			return queueType;
        }

		/// <summary>
		/// Only RemotePrivate, which becomes Private, and RMQStream, which becomes RMQQueue,
		/// change. GetForMessageList by contrast keeps RMQStream as it is.
		/// </summary>
		public static QueueType GetMainQueueType(QueueType queueType)
        {
            if (queueType == QueueType.RemotePrivate)
				return QueueType.Private;
	        if (queueType == QueueType.RMQStream)
				return QueueType.RMQQueue;
	        return queueType;
        }

        public static bool IsMsmq(QueueType queueType)
        {
            return GetMessagingSystemType(queueType) == MessagingSystemType.MSMQ;
        }

        /// <summary>
        /// Joins the messaging system's name and GetName with a space, so ASBDeadletter gives
        /// "Azure SB Deadletter" and RemotePrivate gives "MSMQ Private".
        /// </summary>
        public static string GetDescription(QueueType queueType)
        {
            var msgSystem = GetMessagingSystemType(queueType);

            string msgSys;

            switch (msgSystem)
            {
                case MessagingSystemType.MSMQ:
                    msgSys = "MSMQ";
                    break;
                case MessagingSystemType.AMQ:
                    msgSys = "ActiveMQ";
                    break;
                case MessagingSystemType.RabbitMQ:
                    msgSys = "RabbitMQ";
                    break;
                case MessagingSystemType.ASBMessaging:
                    msgSys = "Azure SB";
                    break;
                case MessagingSystemType.Kaf:
                    msgSys = "Kafka";
                    break;
                default:
                    // Types whose messaging system is Unknown, such as Undefined, end here and
                    // throw.
                    throw new ArgumentOutOfRangeException();
            }

            return msgSys  +" "+ GetName(queueType);
        }

        public static bool IsRMQQueueOrStream(QueueType queueType) { return queueType == QueueType.RMQQueue || queueType == QueueType.RMQStream; }
    }
}
