/*
 * Defines the column set for queue views: each static field pairs a caption and value type with a
 * lambda that reads one property of a queue's info object, and for editable settings also writes
 * it. Most getters read QueueDescription, the message-count breakdowns read CountDetails, and Name
 * and Count accept any QueueDataInfo. Most writable fields carry a DefaultValue copied from a
 * freshly constructed SerializableQueueDescription. The instance properties return the full list
 * and a smaller default selection as new arrays, and a static list names four settings kept out of
 * the basic tier.
 */
using System.Collections.Generic;
using System;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ASB
{
  public class ASBQueueFieldFactory : IDisplayableFieldsFactory
  {
    /// <summary>
    /// Static initializers run in textual order, so this must stay above every field that reads
    /// Defaults; if it were moved lower, those initializers would see null and type initialization
    /// would fail. Only its constructor-set values are used, as defaults for the editable fields.
    /// </summary>
    private static readonly SerializableQueueDescription Defaults = new SerializableQueueDescription();

    /// <summary>
    /// Typed on the base QueueDataInfo rather than ASBQueueDataInfo, so these two columns can be
    /// read from any queue info object.
    /// </summary>
    public static readonly DisplayableField DisplayName = new LambdaField<QueueDataInfo>("Name", typeof (string), q => q.DisplayName);
    public static readonly DisplayableField Count = new LambdaField<QueueDataInfo>("Count", typeof (int), q => q.Count);

    /// <summary>
    /// Fields given only a getter lambda, like this one, have no way to write a value back. Fields
    /// with a second lambda unbox the incoming object to the declared type before assigning, so a
    /// value of any other type throws InvalidCastException.
    /// </summary>
    public static readonly DisplayableField AccessedAt = new LambdaField<ASBQueueDataInfo>("Accessed", typeof (DateTime), q => q.QueueDescription.AccessedAt);
    public static readonly DisplayableField AutoDeleteOnIdle = new LambdaField<ASBQueueDataInfo>("Auto Delete On Idle", typeof (TimeSpan), q => q.QueueDescription.AutoDeleteOnIdle, (q, value) => q.QueueDescription.AutoDeleteOnIdle = (TimeSpan) value){DefaultValue = Defaults.AutoDeleteOnIdle};
    public static readonly DisplayableField AvailabilityStatus = new LambdaField<ASBQueueDataInfo>("Availability Status", typeof (string), q => q.QueueDescription.AvailabilityStatus);
    public static readonly DisplayableField CreatedAt = new LambdaField<ASBQueueDataInfo>("Created", typeof (DateTime), q => q.QueueDescription.CreatedAt);
    public static readonly DisplayableField DefaultMessageTimeToLive = new LambdaField<ASBQueueDataInfo>("Default Msg TTL", typeof (TimeSpan), q => q.QueueDescription.DefaultMessageTimeToLive, (q, value) => q.QueueDescription.DefaultMessageTimeToLive = (TimeSpan) value){DefaultValue = Defaults.DefaultMessageTimeToLive};
    public static readonly DisplayableField DuplicateDetectionHistoryTimeWindow = new LambdaField<ASBQueueDataInfo>("Duplicate Detection Window", typeof (TimeSpan), q => q.QueueDescription.DuplicateDetectionHistoryTimeWindow, (q, value) => q.QueueDescription.DuplicateDetectionHistoryTimeWindow = (TimeSpan) value){DefaultValue = Defaults.DuplicateDetectionHistoryTimeWindow};
    public static readonly DisplayableField EnableBatchedOperations = new LambdaField<ASBQueueDataInfo>("Batched Operations", typeof (bool), q => q.QueueDescription.EnableBatchedOperations, (q, value) => q.QueueDescription.EnableBatchedOperations = (bool) value){DefaultValue = Defaults.EnableBatchedOperations};
    public static readonly DisplayableField EnableDeadLetteringOnMessageExpiration = new LambdaField<ASBQueueDataInfo>("Dead Letter On Msg Expiration", typeof (bool), q => q.QueueDescription.EnableDeadLetteringOnMessageExpiration, (q, value) => q.QueueDescription.EnableDeadLetteringOnMessageExpiration = (bool) value){DefaultValue = Defaults.EnableDeadLetteringOnMessageExpiration};
    public static readonly DisplayableField EnableExpress = new LambdaField<ASBQueueDataInfo>("Express", typeof (bool), q => q.QueueDescription.EnableExpress, (q, value) => q.QueueDescription.EnableExpress = (bool) value){DefaultValue = Defaults.EnableExpress};
    public static readonly DisplayableField EnablePartitioning = new LambdaField<ASBQueueDataInfo>("Partitioned", typeof (bool), q => q.QueueDescription.EnablePartitioning, (q, value) => q.QueueDescription.EnablePartitioning = (bool) value){DefaultValue = Defaults.EnablePartitioning};
    /// <summary>
    /// The two forwarding targets take a literal default instead of one read from Defaults.
    /// </summary>
    public static readonly DisplayableField ForwardDeadLetteredMessagesTo = new LambdaField<ASBQueueDataInfo>("Forward Dead Letter Msgs To", typeof (string), q => q.QueueDescription.ForwardDeadLetteredMessagesTo, (q, value) => q.QueueDescription.ForwardDeadLetteredMessagesTo = (string) value){DefaultValue = ""};
    public static readonly DisplayableField ForwardTo = new LambdaField<ASBQueueDataInfo>("Forward To", typeof (string), q => q.QueueDescription.ForwardTo, (q, value) => q.QueueDescription.ForwardTo = (string) value){DefaultValue = ""};
    public static readonly DisplayableField IsAnonymousAccessible = new LambdaField<ASBQueueDataInfo>("Is Anonymous Accessible", typeof (bool), q => q.QueueDescription.IsAnonymousAccessible, (q, value) => q.QueueDescription.IsAnonymousAccessible = (bool) value){DefaultValue = Defaults.IsAnonymousAccessible};
    public static readonly DisplayableField LockDuration = new LambdaField<ASBQueueDataInfo>("Lock Duration", typeof (TimeSpan), q => q.QueueDescription.LockDuration, (q, value) => q.QueueDescription.LockDuration = (TimeSpan) value){DefaultValue = Defaults.LockDuration};
    public static readonly DisplayableField MaxDeliveryCount = new LambdaField<ASBQueueDataInfo>("Max Delivery Count", typeof (int), q => q.QueueDescription.MaxDeliveryCount, (q, value) => q.QueueDescription.MaxDeliveryCount = (int) value){DefaultValue = Defaults.MaxDeliveryCount};
    /// <summary>
    /// The value stays in megabytes here. FreeSpace below multiplies it by 1024 * 1024 to compare
    /// it against SizeInBytes.
    /// </summary>
    public static readonly DisplayableField MaxSizeInMegabytes = new LambdaField<ASBQueueDataInfo>("Max Size", typeof (long), new KilobyteFormatterFromMBToGB(), q => q.QueueDescription.MaxSizeInMegabytes, (q, value) => q.QueueDescription.MaxSizeInMegabytes = (long) value){DefaultValue = Defaults.MaxSizeInMegabytes};
    /// <summary>
    /// These four counts come from CountDetails, not QueueDescription, and have no setter.
    /// </summary>
    public static readonly DisplayableField DeadLetterMessageCount = new LambdaField<ASBQueueDataInfo>("Dead Letter Count", typeof(int), q => q.CountDetails.DeadLetterMessageCount);
    public static readonly DisplayableField TransferLetterMessageCount = new LambdaField<ASBQueueDataInfo>("Transfer DL Count", typeof(int), q => q.CountDetails.TransferDeadLetterMessageCount);
    public static readonly DisplayableField TransferMessageCount = new LambdaField<ASBQueueDataInfo>("Transferred Count", typeof(int), q => q.CountDetails.TransferMessageCount);
    public static readonly DisplayableField ScheduledMessageCount = new LambdaField<ASBQueueDataInfo>("Scheduled Count", typeof(int), q => q.CountDetails.ScheduledMessageCount);
    public static readonly DisplayableField RequiresDuplicateDetection = new LambdaField<ASBQueueDataInfo>("Requires Duplicate Detection", typeof (bool), q => q.QueueDescription.RequiresDuplicateDetection, (q, value) => q.QueueDescription.RequiresDuplicateDetection = (bool) value){DefaultValue = Defaults.RequiresDuplicateDetection};
    public static readonly DisplayableField RequiresSession = new LambdaField<ASBQueueDataInfo>("Requires Session", typeof (bool), q => q.QueueDescription.RequiresSession, (q, value) => q.QueueDescription.RequiresSession = (bool) value){DefaultValue = Defaults.RequiresSession};
    public static readonly DisplayableField SizeInBytes = new LambdaField<ASBQueueDataInfo>("Size", typeof (long), new KilobyteFormatterFromBytesToKB(), q => q.QueueDescription.SizeInBytes);
    /// <summary>
    /// Gives the percent of capacity still free, rounded to one decimal. With SizeInBytes 536870912
    /// and MaxSizeInMegabytes 1024, the divisor is 1073741824, so the result is 100 - 100 * 0.5 =
    /// 50.0. The 100d makes the division floating point, and the 1024L literals keep the divisor in
    /// long arithmetic. The escaped percent sign in FormatString prints a literal % instead of
    /// scaling by 100, giving "50.0%".
    /// </summary>
    public static readonly DisplayableField FreeSpace = new LambdaField<ASBQueueDataInfo>("Free Space", typeof(decimal), q => Math.Round((decimal)(100d - 100d * q.QueueDescription.SizeInBytes / (q.QueueDescription.MaxSizeInMegabytes * 1024L * 1024L)), 1)){FormatString = "0.0\\%"};
    public static readonly DisplayableField Status = new LambdaField<ASBQueueDataInfo>("Status", typeof (EntityStatus), q => q.QueueDescription.Status, (q, value) => q.QueueDescription.Status = (EntityStatus) value){DefaultValue = Defaults.Status};
    /// <summary>
    /// The default is the literal true rather than a value read from Defaults.
    /// </summary>
    public static readonly DisplayableField SupportOrdering = new LambdaField<ASBQueueDataInfo>("Support Ordering", typeof(bool), q => q.QueueDescription.SupportOrdering, (q, value) => q.QueueDescription.SupportOrdering = (bool)value) { DefaultValue = true };
    public static readonly DisplayableField UpdatedAt = new LambdaField<ASBQueueDataInfo>("Updated", typeof (DateTime), q => q.QueueDescription.UpdatedAt);
    /// <summary>
    /// Editable but, unlike the other writable settings, given no DefaultValue.
    /// </summary>
    public static readonly DisplayableField UserMetadata = new LambdaField<ASBQueueDataInfo>("User Metadata", typeof (string), q => q.QueueDescription.UserMetadata, (q, value) => q.QueueDescription.UserMetadata = (string) value);
    
    public DisplayableField[] AllAvailableFields
    {
      // Builds a new array on every call, so a caller can reorder or trim its copy; the field
      // objects inside are the shared statics. Transferred Count comes before Transfer DL Count
      // here, the reverse of declaration order.
      get { return new DisplayableField[] { DisplayName, Count, AccessedAt, AutoDeleteOnIdle, AvailabilityStatus, CreatedAt, DefaultMessageTimeToLive, DuplicateDetectionHistoryTimeWindow, EnableBatchedOperations, EnableDeadLetteringOnMessageExpiration, EnableExpress, EnablePartitioning, ForwardDeadLetteredMessagesTo, ForwardTo, IsAnonymousAccessible, LockDuration, MaxDeliveryCount, MaxSizeInMegabytes, DeadLetterMessageCount, TransferMessageCount, TransferLetterMessageCount, ScheduledMessageCount, RequiresDuplicateDetection, RequiresSession, SizeInBytes, FreeSpace, Status, SupportOrdering, UpdatedAt, UserMetadata}; }
    }

    public DisplayableField[] DefaultFields
    {
      // A ten-column subset drawn from the same static instances, so each default column is
      // reference-equal to its entry in AllAvailableFields.
      get { return new DisplayableField[]{ DisplayName, Count, SizeInBytes, MaxSizeInMegabytes, FreeSpace, DeadLetterMessageCount, ScheduledMessageCount, MaxDeliveryCount, EnablePartitioning, RequiresSession}; }
    }

    public static IEnumerable<DisplayableField> FieldsNotAllowedInBasicTier
    {
      // Static, unlike the two lists above, so it can be read without an instance. It names the
      // two forwarding targets, auto-delete-on-idle and the duplicate-detection window.
      get { return new DisplayableField[]{ForwardTo, ForwardDeadLetteredMessagesTo, AutoDeleteOnIdle, DuplicateDetectionHistoryTimeWindow}; }
    }

 }
}
