/*
 * Checks the rules of the MSMQ services on a machine named "localhost": how queue paths and format
 * names parse, how sends treat a queue's transactional status, which message fields survive
 * listing and serialization, requeueing from the transactional dead-letter queue, which machine
 * loaded queues carry, failing property loads and how legacy saved message groups load. Each test
 * that needs a queue gets it from NewQueue, so it starts empty, and then drives
 * DirectQueueingService and DirectMessageListService as the program does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Evbevik.Common;
using Evbevik.MSMQ;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services.Messaging;
using Evbevik.MSMQ.Services.Queueing;
using Evbevik.MSMQ.Utils;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Xunit;

namespace MQExplorer.Tests.MSMQ
{
	/// <summary>
	/// The rules the MSMQ jobs rest on, through the MSMQ services on the stand-ins.
	/// </summary>
	public class MSMQRulesTests
	{
		private readonly MSMQMachineItem machine = new MSMQMachineItem { MachineName = "localhost" };
		private readonly DirectQueueingService service;

		public MSMQRulesTests()
		{
			service = new DirectQueueingService(machine);
		}

		/// <summary>
		/// Deletes any queue left by an earlier run before creating it, so counts start at zero;
		/// the existence check uses the local ".\private$\" form, the queue info the "localhost"
		/// form.
		/// </summary>
		private UserQueueDataInfo NewQueue(string name, bool transactional)
		{
			var queue = new UserQueueDataInfo(@"localhost\private$\" + name, transactional ? QueueTransactionalStatus.Transactional : QueueTransactionalStatus.NonTransactional, QueueType.Private, machine);
			if (MessageQueue.Exists(@".\private$\" + name))
				service.DeleteQueue(queue);
			service.CreateQueue(queue);
			return queue;
		}

		[Fact]
		public void QueueFormatParserReadsPathsAndFormatNames()
		{
			// A host given as an address yields a DIRECT=TCP format name, whereas the subqueue
			// below keeps DIRECT=OS, shows "localhost" as "." in LocalPath and takes the part
			// after ";" as its display name.
			var remote = new QueueFormatParser(@"10.0.0.5\private$\orders");
			Assert.Equal(@"FormatName:DIRECT=TCP:10.0.0.5\private$\orders", remote.FullFormat);
			Assert.Equal(@"10.0.0.5\private$\orders", remote.LocalPath);
			Assert.True(remote.isPrivate);
			var subqueue = new QueueFormatParser(@"FormatName:DIRECT=OS:localhost\private$\orders;poison");
			Assert.Equal(@".\private$\orders;poison", subqueue.LocalPath);
			Assert.Equal("poison", subqueue.DisplayName);
			Assert.Equal(@"DIRECT=OS:localhost\private$\orders;poison", subqueue.PartialFormat);
			// A system queue is opened by its full format name, and its count path is that format
			// prefixed with "Queue=".
			var system = new QueueFormatParser("localhost", "System$;deadxact");
			Assert.Equal("Transactional dead-letter messages", system.DisplayName);
			Assert.Equal(system.FullFormat, system.PathForMessageQueueConstructor);
			Assert.Equal(@"Queue=DIRECT=OS:localhost\System$;deadxact", system.CountPath);
		}

		[Fact]
		public void UnknownStatusSendsAsTheQueueIsAndAMismatchIsRefused()
		{
			var queue = NewQueue("rules_tx", true);
			Assert.Equal(QueueTransactionalStatus.Transactional, DirectQueueingService.GetQueueProxy(queue).NativeTransactionalStatus);
			// A local queue reports its real status, but a queue on another host stays Unknown.
			var remote = new UserQueueDataInfo(@"otherhost\private$\x", QueueTransactionalStatus.Unknown, QueueType.PrivateRemote, machine);
			Assert.Equal(QueueTransactionalStatus.Unknown, DirectQueueingService.GetQueueProxy(remote).NativeTransactionalStatus);

			// Unknown means "send as the queue is", so the message reaches the transactional
			// queue; sending it to the back keeps the count at one.
			service.SendMessage(queue, new MessageProxy { Label = "tx" }, QueueTransactionalStatus.Unknown);
			service.SendToBack(queue, new List<long> { service.PeekFirstMessage(queue).LookupId }, QueueTransactionalStatus.Unknown, new ForegroundWorker());
			Assert.Equal(1, service.GetCount(queue));
			// A non-transactional send into a transactional queue is not delivered, so the count
			// stays one.
			service.SendMessage(queue, new MessageProxy { Label = "plain" }, QueueTransactionalStatus.NonTransactional);
			Assert.Equal(1, service.GetCount(queue));
		}

		[Fact]
		public void MessageFieldsSurviveSendListingAndTheWire()
		{
			var queue = NewQueue("rules_map", false);
			service.SendMessage(queue, new MessageProxy
			{
				Label = "L", CorrelationId = "c1", AppSpecific = 7, Priority = MessagePriority.High, Extension = new byte[] { 1, 2 },
				BodyString = "body", ResponseQueuePath = @"localhost\private$\reply"
			}, QueueTransactionalStatus.Unknown);
			var list = new DirectMessageListService(machine);
			list.StartFetchingMessages(queue, new MSMQMessageFieldFactory(QueueType.Inbox).AllAvailableFields.ToList());
			var received = (MessageProxy)list.GetNextMessage();
			list.Close();

			// The copy is rebuilt from the serialized bytes, and the loop requires the same fields
			// on both.
			var copy = MessageProxy.CreateFromBytes(received.GetSerializedObject());
			foreach (var message in new[] { received, copy })
			{
				Assert.Equal(new object[] { "L", "c1", 7, MessagePriority.High, "body" }, new object[] { message.Label, message.CorrelationId, message.AppSpecific, message.Priority, message.BodyString });
				// Only the end of each path is checked, so the host part may take any form.
				Assert.EndsWith(@"\private$\rules_map", message.DestinationQueuePath);
				Assert.Equal(new byte[] { 1, 2 }, message.Extension);
				Assert.EndsWith(@"\private$\reply", message.ResponseQueuePath);
			}
			// The binder refuses this type, so a serialized body cannot make it load.
			Assert.Throws<SerializationException>(() => new MQDeserializationBinder().BindToType("System.Web", "System.Web.UI.LosFormatter"));
		}

		[Fact]
		public void RequeueFromTransactionalDeadLetterReachesTheDestinationQueue()
		{
			var queue = new UserQueueDataInfo(@"localhost\private$\rules_requeue", QueueTransactionalStatus.Transactional, QueueType.Private, machine);
			if (MessageQueue.Exists(@".\private$\rules_requeue"))
				service.DeleteQueue(queue);
			// Sent while the queue does not exist, the message ends in the transactional
			// dead-letter queue; the queue is created only afterwards so the requeue has a
			// destination.
			var id = service.SendMessage(queue, new MessageProxy { Label = "lost" }, QueueTransactionalStatus.Transactional);
			service.CreateQueue(queue);

			var deadxact = service.GetSystemQueues(machine).OfType<SystemQueueDataInfo>().Single(q => q.QueueName.EndsWith("deadxact"));
			var list = new DirectMessageListService(machine);
			list.StartFetchingMessages(deadxact, new MSMQMessageFieldFactory(QueueType.Acknowledgment).DefaultFields.ToList());
			var group = new MessageGroup();
			for (var message = list.GetNextMessage(); message != null; message = list.GetNextMessage())
			{
				// Only this send's message is taken, since the dead-letter queue may hold messages
				// of other runs.
				if (message.MessageId == id)
					group.Add(message);
			}
			list.Close();

			var destinations = service.RequeueMessages(new ForegroundWorker(), deadxact, group);
			Assert.EndsWith(@"\private$\rules_requeue", destinations.Single().Path);
			Assert.Equal(1, service.GetCount(queue));
			// Once requeued, the message is no longer in the dead-letter queue, so loading it by
			// its lookup id throws.
			Assert.Throws<InvalidOperationException>(() => service.LoadFullMessages(deadxact, MessageProxyMapper.GetMSMQLookupIds(group), new ForegroundWorker()));
		}

		[Fact]
		public void QueuesLoadedForAMachineCarryThatMachine()
		{
			NewQueue("rules_machine", false);
			// The service is built for "localhost", yet the queues must carry the machine passed
			// to the load.
			var other = new MSMQMachineItem { MachineName = "127.0.0.1" };
			var queues = service.LoadQueuesForType(other, new ForegroundWorker(), QueueType.Private);
			Assert.NotEmpty(queues);
			Assert.All(queues, queue => Assert.Same(other, queue.Machine));
		}

		[Fact]
		public void PropertiesOfALocalQueueThatCannotBeReadFail()
		{
			// This queue is never created.
			var missing = new UserQueueDataInfo(@"localhost\private$\rules_missing", QueueTransactionalStatus.Unknown, QueueType.Private, machine);
			Assert.Throws<MSMQException>(() => service.LoadProperties(missing));
		}

		[Fact]
		public void LegacySavedMessageGroupsLoad()
		{
			// Must run before deserializing, so the legacy form is read as a MessageGroup.
			LegacyMSMQMessageDeserialzer.RegisterLegacyDeserializer();
			// Both a generic list and an ArrayList are saved forms that have to load.
			foreach (var saved in new object[] { new List<MessageProxy> { new MessageProxy { Label = "old" } }, new ArrayList { new MessageProxy { Label = "old" } } })
			{
				var stream = new MemoryStream();
				new BinaryFormatter().Serialize(stream, new LegacyGroup { Messages = saved });
				stream.Position = 0;
				var group = (MessageGroup)new BinaryFormatter().Deserialize(stream);
				Assert.Equal("old", ((MessageProxy)group.Messages.Single()).Label);
			}
		}

		/// <summary>A message group as older versions saved it.</summary>
		[Serializable]
		private class LegacyGroup : ISerializable
		{
			public object Messages;

			public LegacyGroup() { }

			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				// SetType makes the formatter record a MessageGroup, so deserialization builds one
				// from the "messages" entry.
				info.SetType(typeof(MessageGroup));
				info.AddValue("messages", Messages);
			}
		}
	}
}
