/*
 * Lists the columns shown for a Kafka message (offset, key, body as text and timestamp), and every
 * column is shown by default.
 */
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.Kafka
{
    public class KafMessageFieldFactory : IDisplayableFieldsFactory
    {
        /// <summary>
        /// A new array is built on each read, so callers get fresh field objects.
        /// </summary>
        public DisplayableField[] AllAvailableFields => new DisplayableField[]
        {
            new LambdaField<KafMessage>("Offset", typeof (string), m => m.MessageId),
            new LambdaField<KafMessage>("Key", typeof (string), m => m.Key),
            new LambdaField<KafMessage>("Value", typeof (string), m => m.MessageBodyString),
            new LambdaField<KafMessage>("Timestamp", typeof (System.DateTime), m => m.TimeStamp)
        };

        public DisplayableField[] DefaultFields => AllAvailableFields;
    }
}
