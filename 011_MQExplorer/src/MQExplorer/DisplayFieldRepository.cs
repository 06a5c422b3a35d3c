/*
 * Turns a queue type into the column set shown for its messages or for the queue itself. Three
 * static tables map queue types to a factory for message columns, a factory for queue columns and
 * a messaging system. An instance picks one factory table at construction, builds each
 * DisplayableFieldSet on first request and caches it per queue type. Tree items that are not
 * queues get their columns from ItemFieldFactories, by the runtime type of their Tag, and ItemsOf
 * expands such a Tag into the rows to show.
 */
using System;
using System.Collections.Generic;
using Evbevik.ASB;
using Evbevik.ActiveMQ;
using Evbevik.Common;
using Evbevik.MSMQ;
using Evbevik.GUI.Shared.MQ;
using Evbevik.Kafka;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Projects;
using EasyNetQ.Management.Client.Model;
using MessageProxyLib.MQ;
using MQExplorer.Schema.Specific;

namespace MQExplorer
{
	/// <summary>
	/// The column sets of messages or of queues, one per queue type, built from the field
	/// factories of the messaging systems.
	/// </summary>
	public class DisplayFieldRepository : IDisplayFieldRepository
	{
		/// <summary>
		/// Message columns: the factory and the messaging system of each queue type.
		/// </summary>
		public static readonly Dictionary<QueueType, Func<IDisplayableFieldsFactory>> MessageFieldFactories = new Dictionary<QueueType, Func<IDisplayableFieldsFactory>>
		{
			// MSMQ: user queues as inboxes, outgoing queues as connections, system (dead-letter) queues as acknowledgments
			[QueueType.Private] = () => new MSMQMessageFieldFactory(QueueType.Inbox),
			[QueueType.Public] = () => new MSMQMessageFieldFactory(QueueType.Inbox),
			[QueueType.RemotePrivate] = () => new MSMQMessageFieldFactory(QueueType.Inbox),
			[QueueType.Journal] = () => new MSMQMessageFieldFactory(QueueType.Inbox),
			[QueueType.Subqueue] = () => new MSMQMessageFieldFactory(QueueType.Inbox),
			[QueueType.Outgoing] = () => new MSMQMessageFieldFactory(QueueType.Connection),
			[QueueType.System] = () => new MSMQMessageFieldFactory(QueueType.Acknowledgment),
			[QueueType.RMQQueue] = () => new Evbevik.RabbitMQ.RMQMessageFieldFactory(),
			[QueueType.RMQStream] = () => new Evbevik.RabbitMQ.RMQStreamMessageFieldFactory(),
			[QueueType.RMQExchange] = () => new Evbevik.RabbitMQ.RMQMessageFieldFactory(),
			[QueueType.RMQSystemExchange] = () => new Evbevik.RabbitMQ.RMQMessageFieldFactory(),
			[QueueType.AMQQueue] = () => new AMQMessageFieldFactory(),
			[QueueType.AMQTopic] = () => new AMQMessageFieldFactory(),
			[QueueType.KafPartition] = () => new KafMessageFieldFactory(),
			[QueueType.ASBQueue] = () => new ASBMessageFieldFactory(QueueType.ASBQueue),
			[QueueType.ASBTopic] = () => new ASBMessageFieldFactory(QueueType.ASBTopic),
			[QueueType.ASBSubscription] = () => new ASBMessageFieldFactory(QueueType.ASBSubscription),
			[QueueType.ASBDeadletter] = () => new ASBMessageFieldFactory(QueueType.ASBDeadletter),
			[QueueType.ASBScheduled] = () => new ASBMessageFieldFactory(QueueType.ASBScheduled),
			[QueueType.ASBDeferred] = () => new ASBMessageFieldFactory(QueueType.ASBDeferred),
			[QueueType.ASBTransfer] = () => new ASBMessageFieldFactory(QueueType.ASBTransfer),
			[QueueType.ASBTransferDeadletter] = () => new ASBMessageFieldFactory(QueueType.ASBTransferDeadletter),
		};

		/// <summary>
		/// Queue columns, likewise.
		/// </summary>
		public static readonly Dictionary<QueueType, Func<IDisplayableFieldsFactory>> QueueFieldFactories = new Dictionary<QueueType, Func<IDisplayableFieldsFactory>>
		{
			// MSMQ
			[QueueType.Private] = () => new UserQueueFieldFactory(),
			[QueueType.Public] = () => new UserQueueFieldFactory(),
			[QueueType.RemotePrivate] = () => new RemoteQueueFieldFactory(),
			[QueueType.Journal] = () => new JournalQueueFieldFactory(),
			[QueueType.Outgoing] = () => new OutgoingQueueFieldFactory(),
			[QueueType.System] = () => new SystemQueueFieldFactory(),
			[QueueType.Subqueue] = () => new SystemQueueFieldFactory(),
			[QueueType.RMQQueue] = () => new Evbevik.RabbitMQ.RMQQueueFieldFactory(),
			[QueueType.RMQStream] = () => new Evbevik.RabbitMQ.RMQQueueFieldFactory(),
			[QueueType.RMQExchange] = () => new Evbevik.RabbitMQ.RMQExchangeFieldFactory(),
			[QueueType.RMQSystemExchange] = () => new Evbevik.RabbitMQ.RMQExchangeFieldFactory(),
			[QueueType.AMQQueue] = () => new AMQQueueFieldFactory(),
			[QueueType.AMQTopic] = () => new AMQTopicFieldFactory(),
			[QueueType.KafTopic] = () => new KafTopicFieldFactory(),
			[QueueType.KafPartition] = () => new KafPartitionFieldFactory(),
			[QueueType.ASBQueue] = () => new ASBQueueFieldFactory(),
			[QueueType.ASBTopic] = () => new ASBTopicFieldFactory(),
			[QueueType.ASBSubscription] = () => new ASBSubscriptionFieldFactory(),
			[QueueType.ASBDeadletter] = () => new ASBSubqueueFieldFactory(),
			[QueueType.ASBScheduled] = () => new ASBSubqueueFieldFactory(),
			[QueueType.ASBDeferred] = () => new ASBSubqueueFieldFactory(),
			[QueueType.ASBTransfer] = () => new ASBSubqueueFieldFactory(),
			[QueueType.ASBTransferDeadletter] = () => new ASBSubqueueFieldFactory(),
		};

		/// <summary>
		/// The messaging system of each queue type that has columns.
		/// </summary>
		public static readonly Dictionary<QueueType, MessagingSystemType> Systems = new Dictionary<QueueType, MessagingSystemType>
		{
			// MSMQ
			[QueueType.Private] = MessagingSystemType.MSMQ,
			[QueueType.Public] = MessagingSystemType.MSMQ,
			[QueueType.RemotePrivate] = MessagingSystemType.MSMQ,
			[QueueType.Journal] = MessagingSystemType.MSMQ,
			[QueueType.Outgoing] = MessagingSystemType.MSMQ,
			[QueueType.System] = MessagingSystemType.MSMQ,
			[QueueType.Subqueue] = MessagingSystemType.MSMQ,
			[QueueType.RMQQueue] = MessagingSystemType.RabbitMQ,
			[QueueType.RMQStream] = MessagingSystemType.RabbitMQ,
			[QueueType.RMQExchange] = MessagingSystemType.RabbitMQ,
			[QueueType.RMQSystemExchange] = MessagingSystemType.RabbitMQ,
			[QueueType.AMQQueue] = MessagingSystemType.ActiveMQ,
			[QueueType.AMQTopic] = MessagingSystemType.ActiveMQ,
			[QueueType.KafTopic] = MessagingSystemType.Kaf,
			[QueueType.KafPartition] = MessagingSystemType.Kaf,
			[QueueType.ASBQueue] = MessagingSystemType.AzureSB,
			[QueueType.ASBTopic] = MessagingSystemType.AzureSB,
			[QueueType.ASBSubscription] = MessagingSystemType.AzureSB,
			[QueueType.ASBDeadletter] = MessagingSystemType.AzureSB,
			[QueueType.ASBScheduled] = MessagingSystemType.AzureSB,
			[QueueType.ASBDeferred] = MessagingSystemType.AzureSB,
			[QueueType.ASBTransfer] = MessagingSystemType.AzureSB,
			[QueueType.ASBTransferDeadletter] = MessagingSystemType.AzureSB,
		};

		/// <summary>
		/// Columns of tree items that are no queue (their Tag), by the Tag's type.
		/// </summary>
		public static readonly Dictionary<Type, Func<DisplayableField[]>> ItemFieldFactories = new Dictionary<Type, Func<DisplayableField[]>>
		{
			[typeof(AMQTopicSubscriber)] = () => new AMQSubscriberFieldFactory().AllAvailableFields,
			// RabbitMQ: a vhost's user or operator policies, and shovels (see ItemsOf)
			[typeof(RawPolicy[])] = () => new[] { RMQPolicyFieldFactory.Name, RMQPolicyFieldFactory.Pattern, RMQPolicyFieldFactory.ApplyTo, RMQPolicyFieldFactory.Priority, RMQSchemaExporter.PolicyDefinitionField },
			[typeof(RMQLoadedShovels)] = RMQShovelFieldFactory.GetAvailableFields,
		};

		/// <summary>
		/// The items a Tag holds: the policies or shovels of a group, otherwise the Tag itself.
		/// </summary>
		public static IEnumerable<object> ItemsOf(object tag)
		{
			// The conditional binds last, so the ?? chain is its else branch. A shovel group
			// yields its Shovels, and any array of a reference type passes as object[] by array
			// covariance and is returned as it is. Every other tag, null included, becomes a
			// one-item sequence, so null gives a single null item.
			return tag is RMQLoadedShovels shovels ? shovels.Shovels : tag as object[] ?? new[] { tag };
		}

		/// <summary>
		/// One of the two static tables, shared by every instance and never changed here.
		/// </summary>
		private readonly Dictionary<QueueType, Func<IDisplayableFieldsFactory>> factories;
		private readonly bool areMessageFields;
		/// <summary>
		/// Cache of built column sets; a queue type enters only when GetFieldSet first succeeds for
		/// it.
		/// </summary>
		private readonly Dictionary<QueueType, DisplayableFieldSet> fieldSets = new Dictionary<QueueType, DisplayableFieldSet>();

		public DisplayFieldRepository(bool areMessageFields)
		{
			this.areMessageFields = areMessageFields;
			// areMessageFields both picks the table and is handed to every DisplayableFieldSet
			// this instance builds.
			factories = areMessageFields ? MessageFieldFactories : QueueFieldFactories;
		}

		/// <summary>
		/// Only the queue types asked for so far, not every type the tables know.
		/// </summary>
		public IEnumerable<QueueType> UsedQueueTypes => fieldSets.Keys;

		public DisplayableFieldSet GetFieldSet(QueueType queueType)
		{
			// Later calls for the same type return the same instance, so callers of one repository
			// share one set per type. Program builds a new repository, with an empty cache, each
			// time its delegate is called.
			if (!fieldSets.TryGetValue(queueType, out var fieldSet))
			{
				// Example: the message table has KafPartition but no KafTopic, so
				// GetFieldSet(QueueType.KafTopic) on a message repository throws
				// NotSupportedException("No columns for KafTopic") and caches nothing.
				if (!factories.TryGetValue(queueType, out var factory))
					throw new NotSupportedException("No columns for " + queueType);
				// Every key of both factory tables is also in Systems, so this lookup cannot miss
				// once a factory was found; a new queue type needs an entry in Systems as well as
				// in a factory table. Example: Journal in a message repository gives an
				// MSMQMessageFieldFactory built for Inbox, MessagingSystemType.MSMQ and true.
				fieldSet = new DisplayableFieldSet(factory(), Systems[queueType], areMessageFields);
				// Stored only after the factory and the constructor return without throwing, so a
				// failed build is tried again on the next call.
				fieldSets[queueType] = fieldSet;
			}
			return fieldSet;
		}
	}
}
