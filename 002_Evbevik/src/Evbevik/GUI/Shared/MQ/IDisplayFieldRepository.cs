/*
 * Contract listing the queue types in use and giving each one's displayable field set.
 */
using System.Collections.Generic;
using Evbevik.Common;

namespace Evbevik.GUI.Shared.MQ
{
    public interface IDisplayFieldRepository
    {
        IEnumerable<QueueType> UsedQueueTypes { get; }

        DisplayableFieldSet GetFieldSet(QueueType queueType);
    }
}
