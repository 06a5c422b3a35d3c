using System.Collections.Concurrent;

namespace MessageProxyLib.MQ
{
	/// <summary>
	/// A message of any messaging system, as lists, views and queue services handle it.
	/// </summary>
	public interface IMessage
	{
		string MessageId { get; }
		string UniqueMessageId { get; }
		bool AreAllFieldsLoaded { get; }
		byte[] MessageBody { get; set; }
		string MessageBodyString { get; }
		byte[] MessageExtension { get; set; }
		string MessageLabel { get; set; }
		int Size { get; }
		MessagingSystemType MessagingSystemType { get; }
		ConcurrentDictionary<string, object> RenderedValueCache { get; }
		CompressedMessageInfo CompressionInfo { get; set; }

		void RemoveBodyFromMemory();
		bool AreEqual(IMessage message2);
		void ResetCompression();
	}
}
