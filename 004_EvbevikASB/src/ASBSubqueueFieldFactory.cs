/*
 * Supplies the two columns shown for a subqueue, Name from QueueName and Count, and uses the same
 * pair as the defaults; each read of either property builds a new array.
 */
using Evbevik.Common;

namespace Evbevik.ASB
{
    public class ASBSubqueueFieldFactory : IDisplayableFieldsFactory
    {
        public DisplayableField[] AllAvailableFields =>
            new[]
            {
                Name,
                Count
            };

        public DisplayableField[] DefaultFields => AllAvailableFields;

        public static readonly DisplayableField Name =
            new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.QueueName);

        public static readonly DisplayableField Count =
            new LambdaField<QueueDataInfo>("Count", typeof(int), q => q.Count);
    }
}
