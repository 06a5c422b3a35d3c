/*
 * Base description of one queue for display and data contract serialization. It holds names, path,
 * type, owning machine, message count and a free property dictionary exposed through
 * IDisplayableProperties. Subclasses state per messaging system what the queue allows, such as
 * writing, deleting or requeuing, and supply its default icon. The serializer learns the concrete
 * subclasses by calling DerivedTypes.
 */
using System;
using Evbevik.Common.Services;
using Evbevik.Plugin.Messages;
using Evbevik.Common.Utils;
using System.Collections.Generic;
using MessageProxyLib.MQ;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.IO;
using System.Xml.Serialization;

namespace Evbevik.Common
{
    [Serializable]
    [DataContract(Namespace = "qe.evbevik.com")]
    [SerializableExtraType(typeof(QueueDataInfo), typeof(MachineItem))]
    [KnownType("DerivedTypes")]
    public abstract class QueueDataInfo : IDisplayableProperties
    {
        [DataMember]
        public string DisplayName;
        
        [DataMember] public string QueueName;
        [DataMember]
        public string Path;
        [DataMember]
        public bool IsLocalQueue;
        [DataMember]
        public QueueType QueueType;
        [DataMember]
        public MachineItem Machine;
        [DataMember]
        public long Count { get; set; }
        [IgnoreDataMember]
        public abstract bool CanWrite { get; }
        [IgnoreDataMember]
        public abstract bool CanReadProperties { get; }
        [IgnoreDataMember]
        public abstract bool CanDeleteQueue { get; }
        [IgnoreDataMember]
        public abstract bool CanRequeueMessages { get; }
        [IgnoreDataMember]
        public abstract MessagingSystemType MessagingSystemType { get; }
        [IgnoreDataMember]
        public abstract bool CanSendBack { get; }
        [IgnoreDataMember]
        public abstract QueueIcon DefaultIcon { get; }

        protected QueueDataInfo() { }

        /// <summary>
        /// Named in the KnownType attribute, so the data contract serializer calls it to learn the
        /// concrete types derived from QueueDataInfo and MachineItem that may appear in the data.
        /// </summary>
        private static Type[] DerivedTypes()
        {
            var types = ReflectionUtil.GetDerivedTypes(new Type[] { typeof(QueueDataInfo), typeof(MachineItem) });
            return types;
        }

        protected QueueDataInfo(MachineItem machine, QueueType queueType)
        {
            Machine = machine;
            QueueType = queueType;
        }

        public virtual string NameForTab => DisplayName;
		public string NameForTree => DisplayName;
        /// <summary>
        /// With Count 12 the tree suffix is " (12)"; subclasses can override CountString to show
        /// the count differently.
        /// </summary>
        public virtual string SuffixForTree => " (" + CountString + ")";
        protected virtual string CountString => Count.ToString();
        [IgnoreDataMember]
        public virtual bool CanPurge => true;
        [IgnoreDataMember]
        public virtual bool CanDeleteMessages => true;
        [IgnoreDataMember]
        public virtual bool IsSubscription => false;

        [XmlIgnore]
        [DataMember]
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        
		

        #region IDisplayableProperties methods

        /// <summary>
        /// Reading a missing key gives null rather than throwing, and writing adds or replaces the
        /// entry.
        /// </summary>
        public object this[string key]
		{
			get 
			{
                return Properties.TryGetValue(key, out var value) ? value : null;
			}
			set
			{
				Properties[key] = value;
			}
		}

		public Dictionary<string, object> GetProperties()
		{
			return Properties;
		}
		#endregion

        /// <summary>
        /// RemotePrivate reads "Private" and every other type prints its enum name, unlike
        /// QueueTypeService.GetName, which gives friendlier names for many more types.
        /// </summary>
        public static string GetQueueTypeString(QueueType queueType)
        {
            return queueType == QueueType.RemotePrivate ? "Private" : 
					queueType.ToString();
        }

        /// <summary>
        /// Builds a new description on each access and needs Machine to be set, otherwise it
        /// throws.
        /// </summary>
        public BasicQueueDescription BasicQueueDescription => new BasicQueueDescription
        {
            MachineName = Machine.MachineName,
            QueueName = QueueName,
            QueuePath = Path
        };

		/// <summary>
		/// MemberwiseClone copies fields one by one, so the copy shares the same Properties
		/// dictionary and Machine object with the original, and changes made through one are
		/// visible in the other.
		/// </summary>
		public QueueDataInfo ShallowCopy()
		{
			return (QueueDataInfo) MemberwiseClone();
		}
    }
}
