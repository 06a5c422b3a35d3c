/*
 * Holds the list of messages for one operation and writes it through ISerializable under one key.
 * The deserializing constructor reads that key back and hands the stream to a static hook when the
 * stored value is not a message list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MessageProxyLib.MQ;

namespace MQExplorer.MQ
{
	/// <summary>
	/// Messages chosen together for one operation. Serialized under the key "messages"; files of
	/// older versions are read through LegacyDeserializer.
	/// </summary>
	[Serializable]
	public class MessageGroup : ISerializable
	{
		/// <summary>
		/// Must be assigned before a stream whose "messages" value is not a List&lt;IMessage&gt; is
		/// read, since the constructor invokes it unchecked.
		/// </summary>
		public static Func<SerializationInfo, StreamingContext, List<IMessage>> LegacyDeserializer;

		private readonly List<IMessage> messages;

		public MessageGroup()
		{
			this.messages = new List<IMessage>();
		}

		protected MessageGroup(SerializationInfo info, StreamingContext context)
		{
			this.messages = info.GetValue("messages", typeof(object)) as List<IMessage>
			                ?? LegacyDeserializer(info, context);
		}

		/// <summary>
		/// The live list, not a copy: adding to it changes Count and what GetObjectData writes.
		/// </summary>
		public List<IMessage> Messages
		{
			get { return this.messages; }
		}

		public int Count
		{
			get { return this.messages.Count; }
		}

		public void Add(IMessage message)
		{
			this.messages.Add(message);
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("messages", this.messages);
		}
	}

	public class MessagesSerializedEventArgs : EventArgs
	{
	}
}
