using System.IO;
using MQExplorer;
using Xunit;

// The program keeps its settings in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MQExplorer.Tests
{
	/// <summary>
	/// Runs the program as its start does and keeps what it printed.
	/// </summary>
	public static class Cli
	{
		public static (int Code, string Output) Run(params string[] args)
		{
			var output = new StringWriter();
			int code = Program.Run(args, output);
			return (code, output.ToString());
		}
	}
}

namespace MQExplorer.Tests
{
	using System.Collections.Concurrent;
	using System.Text;
	using MessageProxyLib.MQ;

	/// <summary>
	/// A message with only a body, for the rules that read message bodies.
	/// </summary>
	public class BodyMessage : BaseMessage, IMessage
	{
		public BodyMessage(string body) : this(Encoding.UTF8.GetBytes(body)) { }
		public BodyMessage(byte[] body) { MessageBody = body; }
		public string MessageId => "1";
		public string UniqueMessageId => "1";
		public bool AreAllFieldsLoaded => true;
		public byte[] MessageBody { get; set; }
		public string MessageBodyString => Encoding.UTF8.GetString(MessageBody);
		public byte[] MessageExtension { get; set; }
		public string MessageLabel { get; set; }
		public int Size => MessageBody.Length;
		public MessagingSystemType MessagingSystemType => MessagingSystemType.RabbitMQ;
		public void RemoveBodyFromMemory() { }
		public bool AreEqual(IMessage message2) => ReferenceEquals(this, message2);
	}
}
