/*
 * Reads the raw data a field is taken from out of a message, either its body, extension or label,
 * as bytes, a reader or a whole string. It also stores or restores the chosen source in a
 * PersistableField under the "FieldSource" key. MSMQ offers all three sources, and every other
 * messaging system offers only the body.
 */
using System;
using System.IO;
using System.Text;
using Evbevik.Plugin;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evbevik.Common
{
	public static class FieldSourceHelper
	{
        public static FieldSourceType[] GetForMessagingSystem(MessagingSystemType messagingSystem)
        => messagingSystem == MessagingSystemType.MSMQ ? new[] { FieldSourceType.Body, FieldSourceType.Extension, FieldSourceType.Label } : new[] { FieldSourceType.Body };

        public static TextReader GetSourceStream(IMessage message, FieldSourceType fieldSourceType)
        {
	        // The reader detects the encoding from a byte order mark and otherwise decodes as
	        // UTF-8.
	        var sourceBytes = GetSourceBytes(message, fieldSourceType);
			return new StreamReader(new MemoryStream(sourceBytes), true);
        }

        /// <summary>
        /// Never returns null: a null message, body or extension gives an empty array. With a null
        /// message the source value is not checked at all, so an unknown value does not throw.
        /// </summary>
        public static byte[] GetSourceBytes(IMessage message, FieldSourceType fieldSourceType)
        {
	        byte[] sourceBytes = null;
	        if (message != null)
		        switch (fieldSourceType)
		        {
			        case FieldSourceType.Body:
				        sourceBytes = message.MessageBody;
				        break;
			        case FieldSourceType.Extension:
				        sourceBytes = message.MessageExtension;
				        break;
			        case FieldSourceType.Label:
				        // The label is turned into UTF-8 bytes with no byte order mark in front.
				        sourceBytes = EncodingUtil.UTF8WithoutBOM.GetBytes(message.MessageLabel);
				        break;
			        default:
				        throw new ArgumentOutOfRangeException(nameof(fieldSourceType), fieldSourceType, null);
		        }
	        return sourceBytes ?? new byte[] { };
        }

        public static string GetSourceString(IMessage message, FieldSourceType fieldSourceType)
		{
	        var sourceStream = GetSourceStream(message, fieldSourceType);
	        return sourceStream.ReadToEnd();
		}

        public static void SaveFieldSource(FieldSourceType fieldSource, PersistableField persistableField) => persistableField["FieldSource"] = fieldSource.ToString();
        /// <summary>
        /// A missing or unparseable "FieldSource" entry falls back to Body.
        /// </summary>
        public static FieldSourceType LoadFieldSource(PersistableField persistableField) => Enum.TryParse<FieldSourceType>(persistableField["FieldSource"], out var fieldType) ? fieldType : FieldSourceType.Body;
    }
}
