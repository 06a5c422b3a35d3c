/*
 * Pulls raw bytes from one part of a message (body, extension or label) and returns them as bytes,
 * a reader or a string. The chosen part is saved to and loaded from the "FieldSource" optional
 * parameter of a PersistableField.
 */
using System;
using System.IO;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.Common
{
    public static class FieldSourceHelper
    {
        public static FieldSourceType[] GetForMessagingSystem(MessagingSystemType messagingSystem)
        {
            // Only MSMQ offers extension and label as sources; every other messaging system gets
            // the body alone.
            if (messagingSystem == MessagingSystemType.Msmq)
                return new[] { FieldSourceType.Body, FieldSourceType.Extension, FieldSourceType.Label };
            return new[] { FieldSourceType.Body };
        }

        public static TextReader GetSourceStream(IMessage message, FieldSourceType fieldSourceType)
        {
            var bytes = GetSourceBytes(message, fieldSourceType);
            // detectEncodingFromByteOrderMarks is true, so a leading byte order mark picks the
            // encoding; without one the reader decodes as UTF-8.
            return new StreamReader(new MemoryStream(bytes), true);
        }

        public static byte[] GetSourceBytes(IMessage message, FieldSourceType fieldSourceType)
        {
            byte[] bytes = null;
            // A null message skips the switch, so even an unknown source type returns an empty
            // array instead of throwing.
            if (message != null)
            {
                switch (fieldSourceType)
                {
                    case FieldSourceType.Body:
                        bytes = message.MessageBody;
                        break;
                    case FieldSourceType.Extension:
                        bytes = message.MessageExtension;
                        break;
                    case FieldSourceType.Label:
                        bytes = EncodingUtil.UTF8WithoutBOM.GetBytes(message.MessageLabel);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(fieldSourceType), fieldSourceType, null);
                }
            }

            // A null body or extension becomes an empty array, so callers never receive null.
            return bytes ?? Array.Empty<byte>();
        }

        public static string GetSourceString(IMessage message, FieldSourceType fieldSourceType)
        {
            return GetSourceStream(message, fieldSourceType).ReadToEnd();
        }

        public static void SaveFieldSource(FieldSourceType fieldSource, PersistableField persistableField)
        {
            persistableField["FieldSource"] = fieldSource.ToString();
        }

        public static FieldSourceType LoadFieldSource(PersistableField persistableField)
        {
            // When the "FieldSource" entry is missing, the indexer returns null, TryParse fails
            // and the result defaults to Body.
            if (!Enum.TryParse(persistableField["FieldSource"], out FieldSourceType fieldSourceType))
                fieldSourceType = FieldSourceType.Body;
            return fieldSourceType;
        }
    }
}
