/*
 * Defines the queue columns a view can show, as shared static field objects. Some read a queue
 * through a lambda over QueueDataInfo, RMQBaseQueueDataInfo or RMQQueueDataInfo. Others are
 * PropertyField entries, each given two strings and a value type. Fields built with a second
 * lambda (AutoDelete, Durable, QueueType) can also write a value back to the queue. The two array
 * properties hand out these same instances, a full set and a smaller default set.
 */
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.RabbitMQ
{
	public class RMQQueueFieldFactory: IDisplayableFieldsFactory
	{
		public static readonly DisplayableField DisplayName = new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName);
		public static readonly DisplayableField Count = new LambdaField<QueueDataInfo>("Count", typeof(int), q => q.Count);
		public static readonly PropertyField ActiveConsumers = new PropertyField("ActiveConsumers", "Active Consumers", typeof(int));
		/// <summary>
		/// The setter casts the incoming object to bool, so a value of any other type throws
		/// InvalidCastException.
		/// </summary>
		public static readonly DisplayableField AutoDelete = new LambdaField<RMQBaseQueueDataInfo>("Auto Delete", typeof(bool), q => q.AutoDelete, (q, value) => q.AutoDelete = (bool)value);
		public static readonly PropertyField Consumers = new PropertyField("Consumers", "Consumers", typeof(int));
		public static readonly DisplayableField Durable = new LambdaField<RMQBaseQueueDataInfo>("Durable", typeof(bool), q => q.Durable, (q, value) => q.Durable = (bool)value);
		public static readonly PropertyField ExclusiveConsumerTag = new PropertyField("ExclusiveConsumerTag", "Exclusive Consumer Tag", typeof(string));
		public static readonly PropertyField IdleSince = new PropertyField("IdleSince", "Idle Since", typeof(System.DateTime));
		public static readonly PropertyField Memory = new PropertyField("Memory", "Memory", typeof(long));
		public static readonly PropertyField MessagesTotal = new PropertyField("MessagesTotal", "Messages Total", typeof(long));
		/// <summary>
		/// Classic, quorum or stream.
		/// </summary>
		public static readonly DisplayableField QueueType = new LambdaField<RMQQueueDataInfo>("QueueType", typeof(RMQQueueSubtype), q => q.Subtype, (q, value) => q.Subtype = (RMQQueueSubtype)value) { DefaultValue = RMQQueueSubtype.Classic };
		public static readonly PropertyField MessagesReady = new PropertyField("MessagesReady", "Messages Ready", typeof(int));
		public static readonly PropertyField MessagesUnacknowledged = new PropertyField("MessagesUnacknowledged", "Unacknowledged Messages", typeof(int));
		public static readonly PropertyField Node = new PropertyField("Node", "Node", typeof(string));
		public static readonly PropertyField Policy = new PropertyField("Policy", "Policy", typeof(string));
		/// <summary>
		/// Read-only: no setter lambda. Arguments must be a Dictionary&lt;string, object&gt; at run
		/// time, or the cast throws before conversion.
		/// </summary>
		public static readonly DisplayableField Arguments = new LambdaField<RMQBaseQueueDataInfo>("Arguments", typeof(string), q => DictionaryToStringConverter<object>.Convert((Dictionary<string, object>)q.Arguments));
		/// <summary>
		/// Each get builds a new array, so a caller may reorder or trim it without affecting other
		/// callers; the field objects inside are still shared.
		/// </summary>
		public DisplayableField[] AllAvailableFields
		{
			get
			{
				return new DisplayableField[]
				{
					DisplayName,
					Count,
					ActiveConsumers,
					AutoDelete,
					Consumers,
					Durable,
					ExclusiveConsumerTag,
					IdleSince,
					Memory,
					MessagesReady,
					MessagesUnacknowledged,
					Node,
					Policy,
					Arguments
				};
			}
		}
		/// <summary>
		/// Six columns, all drawn from the full set above.
		/// </summary>
		public DisplayableField[] DefaultFields
		{
			get
			{
				return new DisplayableField[]
				{
					DisplayName,
					Count,
					Consumers,
					Durable,
					IdleSince,
					Memory
				};
			}
		}
	}
}
