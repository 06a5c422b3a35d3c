/*
 * Lists the single column shown for topics, the queue name, which is also the default.
 */
using Evbevik.Common;

namespace Evbevik.Kafka
{
	public class KafTopicFieldFactory : IDisplayableFieldsFactory
	{
        public DisplayableField[] AllAvailableFields => new LambdaField<KafTopicDataInfo>[1]
        {
            new LambdaField<KafTopicDataInfo>("Name", typeof (string), m => m.QueueName)
        };

        public DisplayableField[] DefaultFields => AllAvailableFields;
    }
}
