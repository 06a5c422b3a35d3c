using System.Runtime.Serialization;

namespace Evbevik.ASB
{
    /// <summary>
    /// Represents the current status of the entity.
    /// </summary>
    [DataContract(
       Name = "EntityStatus",
       Namespace = "http://schemas.microsoft.com/netservices/2010/10/servicebus/connect")]
    public enum EntityStatus
    {
        /// <summary>
        /// Entity is active.
        /// </summary>
        [EnumMember]
        Active,

        /// <summary>
        /// Entity is disabled. Entity operations will fail.
        /// </summary>
        [EnumMember]
        Disabled,

        /// <summary>
        /// Entity is being restored.
        /// </summary>
        [EnumMember]
        Restoring,

        /// <summary>
        /// Entity is disabled for outgoing operations. Send operations are not allowed.
        /// </summary>
        [EnumMember]
        SendDisabled,

        /// <summary>
        /// Entity is disabled or incoming operations. Receive operations are not allowed.
        /// </summary>
        [EnumMember]
        ReceiveDisabled,

        /// <summary>
        /// Entity is being created.
        /// </summary>
        [EnumMember] Creating,

        /// <summary>
        /// Entity is being deleted.
        /// </summary>
        [EnumMember] Deleting,

        /// <summary>
        /// Entity is being renamed.
        /// </summary>
        [EnumMember] Renaming,

        /// <summary>
        /// Entity is in unknown state
        /// </summary>
        [EnumMember] Unknown = 99
    }
}
