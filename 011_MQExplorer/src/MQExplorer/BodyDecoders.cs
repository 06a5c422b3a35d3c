using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel.Channels;
using Evbevik.MSMQ.Utils;
using Evbevik.Plugin;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace MQExplorer
{
	/// <summary>
	/// The decoders that BodyTextDecoder leaves to the program (set by the start): NET_BINARY
	/// shows the .NET object that the body holds, WCF shows a WCF binary-encoded message as XML.
	/// </summary>
	public static class BodyDecoders
	{
		public static string DotNetText(IMessage message, IViewSettings viewSettings)
		{
			try
			{
				// MSMQ's own formatters (binary, then XML, then ActiveX); other bodies as binary-formatted bytes.
				object body = message is MessageProxy proxy ? proxy.BodyObject : new BinaryFormatter { Binder = new MQDeserializationBinder() }.Deserialize(new MemoryStream(message.MessageBody));
				return body?.ToString();
			}
			catch (Exception e)
			{
				// A body that holds no object says why, and the other messages still list.
				return "(no .NET object: " + e.Message + ")";
			}
		}

		public static string WcfText(byte[] bytes)
		{
			var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;
			try
			{
				return encoder.ReadMessage(new MemoryStream(bytes), int.MaxValue).ToString();
			}
			catch (Exception e)
			{
				return "(no WCF binary message: " + e.Message + ")";
			}
		}
	}
}
