/*
 * Defines a tree of groups and machine entries that XmlSerializer reads and writes, with groups
 * nesting further items.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evbevik.MSMQ.Projects
{
    /// <summary>
    /// The XmlInclude attributes let the serializer accept either subclass inside a group's items
    /// list.
    /// </summary>
    [XmlType(TypeName = "MSMQItem")]
    [XmlInclude(typeof(DeprecatedMSMQGroup))]
    [XmlInclude(typeof(DeprecatedMachineItem))]
    public abstract class DeprecatedMSMQItem { }

    [XmlType(TypeName = "MSMQGroup")]
    public class DeprecatedMSMQGroup : DeprecatedMSMQItem
    {
        public string groupName;
        /// <summary>
        /// Defaults to true when the XML omits it.
        /// </summary>
        public bool multipleServers = true;
        public List<DeprecatedMSMQItem> items = new List<DeprecatedMSMQItem>();
    }

    [XmlType(TypeName = "MachineItem")]
    public class DeprecatedMachineItem : DeprecatedMSMQItem
    {
        /// <summary>
        /// Maps the field to a lowercase element name.
        /// </summary>
        [XmlElement(ElementName = "machineName")]
        public string MachineName;
        public bool UseRemoteQueueProxy;
        /// <summary>
        /// XmlSerializer requires a public parameterless constructor.
        /// </summary>
        public DeprecatedMachineItem() { }
    }
}
