using System.Runtime.Serialization;

namespace Evbevik.ASB
{
    /// <summary>
    /// The availability status of an entity.
    /// </summary>
    [DataContract(
       Name = "EntityAvailabilityStatus",
       Namespace = "http://schemas.microsoft.com/netservices/2010/10/servicebus/connect")]
    public enum EntityAvailabilityStatus
    {
        /// <summary>
        /// Indicates an unknown state or undefined value.
        /// </summary>
        [EnumMember]
        Unknown,

        /// <summary>
        /// Indicates the entity is available.
        /// </summary>
        [EnumMember]
        Available,

        /// <summary>
        /// Indicates the entity is available but has limited operations. For example, send operation would be limited
        /// for a queue.
        /// </summary>
        [EnumMember]
        Limited,

        /// <summary>
        /// Indicates the entity is being restored.
        /// </summary>
        [EnumMember]
        Restoring,

        /// <summary>
        /// Indicates the entity is being renamed.
        /// </summary>
        [EnumMember]
        Renaming,
    }
}
