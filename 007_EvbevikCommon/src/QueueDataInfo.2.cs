/*
 * Describes one queue for display and persistence: its names, path, type, message count and owning
 * machine. It also holds a free-form property dictionary that PropertyField columns read and write
 * through GetProperties. Subclasses state, per messaging system, what the queue allows, such as
 * writing, purging or deleting. Data-contract serialization finds concrete subclasses through the
 * DerivedTypes known-type method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Evbevik.Common.Utils;
using Evbevik.Plugin.Messages;
using MessageProxyLib;
using MessageProxyLib.MQ;
using Newtonsoft.Json;

namespace Evbevik.Common
{
    [Serializable]
    [SerializableExtraType(typeof(QueueDataInfo), typeof(MachineItem))]
    [System.Runtime.Serialization.KnownType("DerivedTypes")]
    [System.Runtime.Serialization.DataContract(Namespace = "qe.evbevik.com")]
    public abstract class QueueDataInfo : IDisplayableProperties
    {
        [System.Runtime.Serialization.DataMember] public string TreeId;
        [System.Runtime.Serialization.DataMember] public string DisplayName;
        [System.Runtime.Serialization.DataMember] public string QueueName;
        [System.Runtime.Serialization.DataMember] public string Path;
        [System.Runtime.Serialization.DataMember] public bool IsLocalQueue;
        [System.Runtime.Serialization.DataMember] public QueueType QueueType;

        /// <summary>
        /// The KnownType attribute names this method, and the serializer calls it to get the types
        /// ReflectionUtil reports as derived from QueueDataInfo or MachineItem.
        /// </summary>
        private static Type[] DerivedTypes()
        {
            return ReflectionUtil.GetDerivedTypes(new []{typeof(QueueDataInfo), typeof(MachineItem)});
        }

        /// <summary>
        /// Not a DataMember, so data-contract serialization leaves the machine out.
        /// </summary>
        public MachineItem Machine;

        [JsonProperty]
        public abstract bool CanWrite { get; }
        [JsonProperty]
        public abstract bool CanReadProperties { get; }
        [JsonProperty]
        public abstract bool CanDeleteQueue { get; }
        [JsonProperty]
        public abstract bool CanRequeueMessages { get; }
        [JsonProperty]
        public abstract MessagingSystemType MessagingSystemType { get; }
        [JsonProperty]
        public abstract bool CanSendBack { get; }
        [JsonProperty]
        public abstract QueueIcon DefaultIcon { get;  }

        protected QueueDataInfo()
        {
        }

        protected QueueDataInfo(MachineItem machine, QueueType queueType)
        {
            Machine = machine;
            QueueType = queueType;
        }

        #region Display related

        public virtual string NameForTab
            => DisplayName;
        
        public string NameForTree
            => DisplayName;

        /// <summary>
        /// For a Count of 42 this gives " (42)"; subclasses change the number text by overriding
        /// CountString.
        /// </summary>
        public virtual string SuffixForTree
            => " (" + CountString + ")";

        protected virtual string CountString
            => Count.ToString();

        [JsonProperty]
        public virtual bool CanPurge => true;

        [JsonProperty]
        public virtual bool CanDeleteMessages => true;

        [JsonProperty]
        public virtual bool IsSubscription => false;

        #endregion

       [System.Runtime.Serialization.DataMember]
        public long Count { get; set; }
        
        public object this[string key]
        {
            get
            {
                // A missing key reads as null, and the setter adds or replaces an entry.
                if (!Properties.TryGetValue(key, out var value))
                    return null;
                return value;
            }

            set => Properties[key] = value;
        }

        /// <summary>
        /// Serialized by the data contract but skipped by XmlSerializer.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [XmlIgnore]
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by callers show up in this
        /// item.
        /// </summary>
        public Dictionary<string, object> GetProperties()
        {
            return Properties;
        }

        public static string GetQueueTypeString(QueueType queueType)
        {
            // RemotePrivate shows as "Private"; every other type uses its enum name.
            return queueType == QueueType.RemotePrivate ? "Private" : queueType.ToString();
        }

        /// <summary>
        /// Built anew on each read and needs Machine to be set, because it reads
        /// Machine.MachineName.
        /// </summary>
        public BasicQueueDescription BasicQueueDescription =>
            new BasicQueueDescription
            {
                MachineName = Machine.MachineName,
                QueueName = QueueName,
                QueuePath = Path
            };

        public QueueDataInfo ShallowCopy()
        {
            // The copy shares the same Properties dictionary and Machine object as the original.
            return (QueueDataInfo)MemberwiseClone();
        }
    }
}
