/*
 * Two property-variant sets for queue operations, each passing its own fixed maximum property
 * index and a second fixed number to the MessagePropertyVariants constructor.
 */
namespace Evbevik.MSMQ.Utils
{
    public class QueuePropertyVariants : MessagePropertyVariants
    {
        private const int MaxQueuePropertyIndex = 26;

        public QueuePropertyVariants() : base(MaxQueuePropertyIndex, 101)
        {
        }
    }

    public class QueueManagementPropertyVariants : MessagePropertyVariants
    {
        private const int MaxQueuePropertyIndex = 28;

        public QueueManagementPropertyVariants() : base(MaxQueuePropertyIndex, 1)
        {
        }
    }
}
