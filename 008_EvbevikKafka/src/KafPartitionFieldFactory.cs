/*
 * Lists the columns shown for partitions: name, low and high offsets, and their difference as the
 * message count.
 */
using Evbevik.Common;

namespace Evbevik.Kafka
{
    public class KafPartitionFieldFactory : IDisplayableFieldsFactory
    {
        public DisplayableField[] AllAvailableFields => new DisplayableField[]
        {
            new LambdaField<KafPartitionDataInfo>("Partition", typeof (string), m => m.Path),
            new LambdaField<KafPartitionDataInfo>("Low Offset", typeof (long), m => m.LowOffset),
            new LambdaField<KafPartitionDataInfo>("High Offset", typeof (long), m => m.HighOffset),
            new LambdaField<KafPartitionDataInfo>("Count (Hi-Lo)", typeof (long), m => m.HighOffset - m.LowOffset)
        };

        public DisplayableField[] DefaultFields => AllAvailableFields;
    }
}
