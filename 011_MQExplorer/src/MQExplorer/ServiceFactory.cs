/*
 * Maps a machine or queue to the service object of its messaging system. Each public method
 * switches on the runtime type of the machine, or of queue.Machine, sometimes guarded by an action
 * or kind string, and throws through Unsupported for anything else. Async service calls are
 * blocked on with Wait or Result, so the work is done when a method returns and failures arrive as
 * AggregateException. RabbitMQ connection reuse, consumer mode and MSMQ message defaults are read
 * from the user settings at each call. Create, SetQueue and DeleteBinding first take out the keys
 * handled here (Transactional, Vhost, x- arguments, Rule, Status) and pass the rest to
 * Commands.SetMembers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.ASB;
using Evbevik.ActiveMQ;
using Evbevik.ASB.Internal;
using Evbevik.ASB.Services;
using Evbevik.ActiveMQ.Internal;
using Evbevik.ActiveMQ.Projects;
using Evbevik.ActiveMQ.Services;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.Settings;
using Evbevik.MSMQ;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services;
using Evbevik.MSMQ.Services.Messaging;
using Evbevik.MSMQ.Services.Queueing;
using Evbevik.Kafka;
using Evbevik.Kafka.Services;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Projects;
using Evbevik.RabbitMQ.Services;
using Evbevik.GUI.Shared.Services;

namespace MQExplorer
{
	/// <summary>
	/// The services of each messaging system for a machine or a queue. Each system adds its own
	/// branch; a system without a branch does not offer the operation.
	/// </summary>
	public class ServiceFactory : IServiceFactory
	{
		public IBrokerService GetBrokerService(MachineItem machine)
		{
			switch (machine)
			{
				case MSMQMachineItem msmq:
					return new MSMQBrokerService(msmq, GetMSMQQueueingService(msmq));
				case RMQMachineItem rmq:
					// Connection reuse and count mode are read from the user settings at each
					// call.
					return new RMQBrokerService(rmq, UserSettings.Settings.RMQReuseConnections, null, UserSettings.Settings.RMQCountMode);
				case ASBMachineItem asbMachine:
					return GetASBBrokerService(asbMachine);
				case AMQMachineItem amq:
					return new AMQBrokerService(amq);
				case KafMachineItem kafMachine:
					return new KafClusterService(kafMachine);
				default:
					throw Unsupported(machine.MessagingSystemType, "browsing");
			}
		}

		/// <summary>
		/// Every Service Bus broker call in this class, including those in Create and SetQueue,
		/// goes through here.
		/// </summary>
		public IASBBrokerService GetASBBrokerService(ASBMachineItem machine)
		{
			return new ASB2BrokerService(machine);
		}

		public IQueueService GetQueueService(QueueDataInfo queue)
		{
			// Switches on the queue's machine, then casts the queue to that system's info type, so
			// a queue whose info type does not match its machine raises InvalidCastException.
			switch (queue.Machine)
			{
				case MSMQMachineItem msmq:
					return new MSMQQueueService((MSMQQueueDataInfo)queue, GetMSMQQueueingService(msmq));
				// Only partitions get a queue service; a Kafka topic matches no case and reaches
				// the default, which throws NotSupportedException.
				case KafMachineItem _ when queue is KafPartitionDataInfo partition:
					return new KafPartitionService(partition);
				case RMQMachineItem rmq:
					return new RMQQueueService(rmq, (RMQBaseQueueDataInfo)queue);
				case ASBMachineItem _:
					return ASB2QueueServiceFactory.GetQueueService(queue);
				case AMQMachineItem _:
					return new AMQQueueService((AMQDestinationInfo)queue);
				default:
					throw Unsupported(queue.MessagingSystemType, "this queue operation");
			}
		}

		public IMessageListService GetMessageListService(QueueDataInfo queue)
		{
			switch (queue.Machine)
			{
				case MSMQMachineItem msmq:
					// Same remote-or-direct choice as GetMSMQQueueingService, keyed on
					// UseRemoteQueueProxy.
					return msmq.UseRemoteQueueProxy ? new RemoteMessageListService(msmq) : new DirectMessageListService(msmq);
				case KafMachineItem _ when queue is KafPartitionDataInfo:
					return new KafMessageListService();
				case RMQMachineItem rmq:
					// Streams are read through the stream helper; other queues by basic.get, or by an
					// exclusive consumer when the settings say so.
					if (queue.QueueType == QueueType.RMQStream)
						return new RMQStreamListService();
					// Tested after the stream check, so RMQExclusiveConsumers never applies to
					// streams.
					if (UserSettings.Settings.RMQExclusiveConsumers)
						return new RMQExclusiveConsumeMessageListService(rmq, UserSettings.Settings.RMQReuseConnections);
					return new RMQBasicGetMessageListService(rmq, UserSettings.Settings.RMQReuseConnections);
				case ASBMachineItem _:
					// For grouped sessions, the sessions are loaded synchronously with .Result
					// before the list service is returned, so a failure there surfaces as
					// AggregateException.
					var asbList = new ASB2MessageListService();
					// A session queue lists its messages session by session.
					if (((ASBDestinationInfo)queue).DisplayGroupedSessions)
						asbList.InitForSessions(ASB2QueueServiceFactory.GetQueueService(queue).GetSessionsAsync(new ForegroundWorker()).Result.ToList());
					return asbList;
				case AMQMachineItem _:
					return new AMQMessageListService();
				default:
					throw Unsupported(queue.MessagingSystemType, "message listing");
			}
		}

		/// <summary>
		/// A new, empty message of the queue's messaging system, for sending.
		/// </summary>
		public IMessage CreateMessage(QueueDataInfo queue)
		{
			switch (queue.Machine)
			{
				case MSMQMachineItem _:
					// Defaults come from the user settings at each call and are copied onto the
					// new message, which the caller can still change.
					var defaults = UserSettings.Settings.GetDefaultMessageSettings().MSMQ;
					var message = MessageProxy.CreateDefaultMessage(queue.Path);
					// Stored as ticks of 100 ns: 600,000,000 gives one minute.
					message.TimeToBeReceived = TimeSpan.FromTicks(defaults.TimeToBeReceived);
					message.Recoverable = defaults.Recoverable;
					message.UseDeadLetterQueue = defaults.UseDeadLetter;
					message.UseJournalQueue = defaults.UseJournal;
					message.Priority = (System.Messaging.MessagePriority)defaults.Priority;
					message.BodyType = defaults.BodyType;
					message.UseTracing = defaults.UseTracing;
					return message;
				// The other systems get an empty message with no defaults applied.
				case KafMachineItem _:
					return new KafMessage();
				case RMQMachineItem _:
					return new RMQMessage();
				case ASBMachineItem _:
					return new ASBMessage();
				case AMQMachineItem _:
					return new AMQMessage();
				default:
					throw Unsupported(queue.MessagingSystemType, "sending");
			}
		}

		/// <summary>
		/// Moves of messages that only some systems have: deadletter, defer, schedule, subqueue.
		/// </summary>
		public void MoveMessages(QueueDataInfo queue, string action, string argument, MessageGroup messages, IWorker worker)
		{
			switch (queue.Machine)
			{
				// Matches only the subqueue action; other MSMQ actions fall to the default and
				// throw.
				case MSMQMachineItem msmq when action == "subqueue":
					// A subqueue is named after its parent queue's format name, also when moving from a sibling subqueue.
					var parentPath = (queue as SubQueueDataInfo)?.ParentPath ?? queue.Path;
					// The target is the parent's partial format name, a semicolon and the
					// argument, so argument retry gives <partial format>;retry. The messages are
					// passed by their MSMQ lookup ids.
					GetMSMQQueueingService(msmq).MoveToSubqueue(queue, MessageProxyMapper.GetMSMQLookupIds(messages), new QueueFormatParser(parentPath).PartialFormat + ";" + argument, worker);
					break;
				case RMQMachineItem _ when action == "deadletter":
					// The messages are looked up again and rejected, so the broker dead-letters them.
					var processing = new RMQMessageProcessingService((RMQQueueDataInfo)queue, messages.Messages,
						(list, deliveryTag) => list.MoveToDeadletter(deliveryTag), UserSettings.Settings.RMQReuseConnections, UserSettings.Settings.RMQExclusiveConsumers);
					// Dispose runs even when ProcessMessage throws part-way through, and the
					// exception still leaves the method.
					try
					{
						foreach (var message in messages.Messages)
							processing.ProcessMessage(message, worker);
					}
					finally
					{
						processing.Dispose();
					}
					break;
				// One queue service handles the action and is closed afterwards; each async call
				// is blocked on with Wait.
				case ASBMachineItem _ when action == "deadletter" || action == "defer" || action == "schedule":
					var asbService = ASB2QueueServiceFactory.GetQueueService(queue);
					// The argument goes to MoveToDeadLetterAsync for deadletter, is unused for
					// defer, and is read by DateTime.Parse under the current culture for schedule.
					if (action == "deadletter")
						asbService.MoveToDeadLetterAsync(messages, argument, null, false, worker).Wait();
					else if (action == "defer")
						asbService.DeferMessagesAsync(messages, worker).Wait();
					else
						asbService.ScheduleMessagesAsync(messages, new SendingParams { ScheduledTime = DateTime.Parse(argument) }, worker).Wait();
					asbService.CloseAsync().Wait();
					return;
				default:
					// Example: an MSMQ queue with action deadletter throws
					// NotSupportedException("MSMQ does not support move deadletter.").
					throw Unsupported(queue.MessagingSystemType, "move " + action);
			}
		}

		/// <summary>
		/// Creates a queue, topic, subscription, exchange, binding or vhost.
		/// </summary>
		public void Create(MachineItem machine, string kind, string name, Dictionary<string, string> properties)
		{
			switch (machine)
			{
				case MSMQMachineItem msmq when kind == "queue":
					// The name as MSMQ spells it: private$\name for a private queue, name for a public one.
					var transactional = properties.TryGetValue("Transactional", out var value) && bool.Parse(value);
					// Any other key rejects the call before anything is created.
					if (properties.Keys.Any(key => !key.Equals("Transactional", StringComparison.OrdinalIgnoreCase)))
						throw new ArgumentException("An MSMQ queue is created with Transactional=true|false only; set the rest with set.");
					// The path is the machine name, a backslash and name as given: machine srv and
					// name private$\orders give srv\private$\orders. The queue type passed is
					// Private in every case.
					GetMSMQQueueingService(msmq).CreateQueue(new UserQueueDataInfo(msmq.MachineName + "\\" + name,
						transactional ? QueueTransactionalStatus.Transactional : QueueTransactionalStatus.NonTransactional, QueueType.Private, msmq));
					break;
				case RMQMachineItem rmq:
					CreateRMQ(rmq, kind, name, properties);
					break;
				case ASBMachineItem asbMachine when kind == "queue":
					var queueDescription = new SerializableQueueDescription(name);
					Commands.SetMembers(queueDescription, properties);
					GetASBBrokerService(asbMachine).CreateQueueAsync(new ASBQueueDataInfo(name, asbMachine, queueDescription)).Wait();
					return;
				case ASBMachineItem asbMachine when kind == "topic":
					var topicDescription = new SerializableTopicDescription(name);
					Commands.SetMembers(topicDescription, properties);
					GetASBBrokerService(asbMachine).CreateTopicAsync(new ASBTopicDataInfo(name, asbMachine, topicDescription)).Wait();
					return;
				case ASBMachineItem asbMachine when kind == "subscription":
					// <topic>/<subscription>, rules as Rule=<name>:<SQL filter>
					var broker = GetASBBrokerService(asbMachine);
					// The whole machine is loaded and stored on the machine item, so the topic
					// object can be found by path below.
					asbMachine.LoadedMachine = broker.LoadMachine(new ForegroundWorker(), false, null);
					// Taken out before SetMembers so that Rule is not treated as a description
					// member; this also removes it from the caller's dictionary.
					var rules = TakeASBRules(properties);
					// The name splits at '/': orders/audit gives topic orders and subscription
					// audit, and a name without '/' throws IndexOutOfRangeException.
					var subsDescription = new SerializableSubscriptionDescription(name.Split('/')[0], name.Split('/')[1]);
					Commands.SetMembers(subsDescription, properties);
					var topic = asbMachine.ASBLoadedMachine.Topics.Find(t => t.AzurePath == subsDescription.TopicPath) ?? throw new ArgumentException("No topic " + subsDescription.TopicPath);
					broker.CreateSubscriptionAsync(new ASBSubscriptionInfo(asbMachine, subsDescription, topic), rules).Wait();
					return;
				// ActiveMQ queues and topics are created by name alone; properties are not read.
				case AMQMachineItem amq when kind == "queue":
					new AMQBrokerProxy(amq).CreateQueue(name);
					break;
				case AMQMachineItem amq when kind == "topic":
					new AMQBrokerProxy(amq).CreateTopic(name);
					break;
				default:
					throw Unsupported(machine.MessagingSystemType, "create " + kind);
			}
		}

		/// <summary>
		/// Saves settings or the status of a queue.
		/// </summary>
		public void SetQueue(QueueDataInfo queue, Dictionary<string, string> properties)
		{
			switch (queue.Machine)
			{
				// Only user queues match; other MSMQ queue infos reach the default and throw.
				case MSMQMachineItem msmq when queue is UserQueueDataInfo userQueue:
					// SaveProperties writes the full set, so the current one is loaded and changed first.
					var service = GetMSMQQueueingService(msmq);
					var loaded = service.LoadProperties(userQueue);
					foreach (var property in properties)
					{
						// Names match the loaded properties ignoring case; an unknown name throws
						// before SaveProperties, so nothing is written.
						var key = loaded.Properties.Keys.FirstOrDefault(k => k.Equals(property.Key, StringComparison.OrdinalIgnoreCase))
						          ?? throw new ArgumentException("No MSMQ queue property " + property.Key);
						// The target type is that of the current value, or string when that value
						// is null.
						var type = loaded.Properties[key]?.GetType() ?? typeof(string);
						// Enums parse by name ignoring case; anything else goes through
						// Convert.ChangeType, so a current Int32 and text 1024 give 1024, while
						// text abc throws FormatException.
						loaded.Properties[key] = type.IsEnum ? Enum.Parse(type, property.Value, true) : Convert.ChangeType(property.Value, type);
					}
					service.SaveProperties(loaded);
					break;
				case ASBMachineItem asbMachine:
					var asbBroker = GetASBBrokerService(asbMachine);
					// Status is applied first and removed from the caller's dictionary, so with
					// Status alone the method returns right after setting it.
					if (properties.TryGetValue("Status", out var status))
					{
						properties.Remove("Status");
						asbBroker.SetStatusAsync(new[] { (ASBDestinationInfo)queue }, (EntityStatus)Enum.Parse(typeof(EntityStatus), status, true), new ForegroundWorker()).Wait();
					}
					if (properties.Count == 0)
						return;
					var rulesToSet = TakeASBRules(properties);
					if (queue is ASBQueueDataInfo asbQueue)
					{
						Commands.SetMembers(asbQueue.QueueDescription, properties);
						asbBroker.UpdateQueueAsync(asbQueue).Wait();
					}
					else if (queue is ASBTopicDataInfo asbTopic)
					{
						Commands.SetMembers(asbTopic.TopicDescription, properties);
						asbBroker.UpdateTopicAsync(asbTopic).Wait();
					}
					else
					{
						var subscription = (ASBSubscriptionInfo)queue;
						Commands.SetMembers(subscription.SubsDescription, properties);
						// With no Rule property, the subscription's current rules are read and
						// passed with the update.
						asbBroker.UpdateSubscriptionAsync(subscription, rulesToSet ?? asbBroker.GetRulesAsync(subscription.SubsDescription).Result.ToList()).Wait();
					}
					return;
				default:
					throw Unsupported(queue.MessagingSystemType, "set");
			}
		}

		/// <summary>
		/// MSMQ is reached directly, or through the msmq-agent on the machine when its connection type says so.
		/// </summary>
		private static IMSMQQueueingService GetMSMQQueueingService(MSMQMachineItem machine)
		{
			return machine.UseRemoteQueueProxy ? new RemoteQueueingService(machine) : new DirectQueueingService(machine);
		}

		/// <summary>
		/// Vhost=&lt;name&gt; (default "/") picks the vhost; x-... properties are queue or exchange
		/// arguments, the rest are members of the queue, exchange, binding or vhost.
		/// </summary>
		private void CreateRMQ(RMQMachineItem machine, string kind, string name, Dictionary<string, string> properties)
		{
			// The cast holds because GetBrokerService returns an RMQBrokerService for every
			// RMQMachineItem.
			var broker = (RMQBrokerService)GetBrokerService(machine);
			// A case-insensitive copy, so vhost or VHOST is found and the caller's dictionary
			// keeps all its keys.
			var members = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase);
			string vhost = members.TryGetValue("Vhost", out var vhostName) ? vhostName : "/";
			members.Remove("Vhost");
			var arguments = new Evbevik.Common.Utils.SerializableDictionary<string, object>();
			// ToList lets the loop remove keys from members while it runs; StartsWith is
			// case-sensitive, so only keys beginning with lower-case x- become arguments.
			foreach (var argument in members.Where(p => p.Key.StartsWith("x-")).ToList())
			{
				// A known argument goes as PredefinedParams types it; another as a number if it reads as one.
				var type = PredefinedHeaderParamsFactory.QueueParams.FirstOrDefault(p => p.Key == argument.Key)?.Type;
				// Example: x-custom=42 becomes long 42 and x-custom=abc stays text. A known key
				// typed neither Boolean nor Number keeps its text, and a Boolean or Number key
				// with bad text throws.
				arguments[argument.Key] = type == RMQArgType.Boolean ? bool.Parse(argument.Value)
					: type == RMQArgType.Number ? long.Parse(argument.Value)
					: type == null && long.TryParse(argument.Value, out long number) ? (object)number : argument.Value;
				members.Remove(argument.Key);
			}
			switch (kind)
			{
				case "queue":
				case "exchange":
					RMQBaseQueueDataInfo queue = kind == "queue"
						? new RMQQueueDataInfo(name, vhost, machine)
						: new RMQExchangeDataInfo(name, vhost, machine, RMQExchangeType.Direct);
					queue.Arguments = arguments;
					Commands.SetMembers(queue, members);
					broker.CreateQueue(queue);
					break;
				case "binding":
					var binding = new RMQBinding { Source = name, Vhost = vhost };
					Commands.SetMembers(binding, members);
					broker.CreateBinding(binding);
					break;
				case "vhost":
					var rmqVhost = new RMQVhost { Name = name };
					Commands.SetMembers(rmqVhost, members);
					broker.CreateVhost(rmqVhost);
					break;
				default:
					throw Unsupported(machine.MessagingSystemType, "create " + kind);
			}
		}

		/// <summary>
		/// Deletes the binding of the source exchange that the members of create ... binding name
		/// (Vhost=, default "/", Destination=, DestinationType=, RoutingKey=).
		/// </summary>
		public void DeleteBinding(MachineItem machine, string source, Dictionary<string, string> properties)
		{
			if (!(machine is RMQMachineItem rmq))
				throw Unsupported(machine.MessagingSystemType, "delete-binding");
			var members = new Dictionary<string, string>(properties, StringComparer.OrdinalIgnoreCase);
			// RoutingKey starts empty, so a call without RoutingKey= matches only a binding with
			// an empty key; Destination and DestinationType keep their defaults when not given.
			var wanted = new RMQBinding { Source = source, Vhost = members.TryGetValue("Vhost", out var vhost) ? vhost : "/", RoutingKey = "" };
			members.Remove("Vhost");
			Commands.SetMembers(wanted, members);
			var broker = (RMQBrokerService)GetBrokerService(rmq);
			// The first listed binding equal on source, destination, destination type and routing
			// key is deleted; when none is equal, ArgumentException is thrown.
			var binding = broker.GetBindingsForExchange(new RMQExchangeDataInfo(source, wanted.Vhost, rmq, RMQExchangeType.Direct))
				.FirstOrDefault(b => b.Source == source && b.Destination == wanted.Destination && b.DestinationType == wanted.DestinationType && b.RoutingKey == wanted.RoutingKey)
				?? throw new ArgumentException("No binding " + wanted.SchemaTreeLabel + " in vhost " + wanted.Vhost);
			broker.DeleteBinding(binding.GetNative());
		}

		/// <summary>
		/// Takes the Service Bus rules, Rule=<name>:<SQL filter> (one per line), out of the properties.
		/// </summary>
		private static List<ASBRuleInfo> TakeASBRules(Dictionary<string, string> properties)
		{
			// Null, not an empty list, when there is no Rule key; SetQueue then reads the
			// subscription's current rules instead.
			if (!properties.TryGetValue("Rule", out var text))
				return null;
			properties.Remove("Rule");
			// Each line splits at its first ':', so audit:Priority > 3 gives rule audit with
			// filter Priority > 3; a line without ':' throws ArgumentOutOfRangeException.
			return text.Split('\n').Select(r => new ASBRuleInfo { Name = r.Substring(0, r.IndexOf(':')), FilterType = ASBFilterType.SQL, SQLFilterText = r.Substring(r.IndexOf(':') + 1) }).ToList();
		}

		private static Exception Unsupported(MessagingSystemType system, string operation)
		{
			// Returned, not thrown, so callers write throw Unsupported(...) and the compiler sees
			// each default branch end.
			return new NotSupportedException(system + " does not support " + operation + ".");
		}
	}
}
