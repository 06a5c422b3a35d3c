using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Evbevik.Common.Projects
{
    /// <summary>
    /// An entry of the project: a machine or a group of them.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "qe.evbevik.com")]
    public abstract class ProjectItem
    {
        [DataMember]
        public Guid Id;

        public abstract string UserFriendlyName { get; set; }

        public abstract int GetNumberOfServers();
    }

    /// <summary>
    /// A named group of project items, saved as the root of the project file.
    /// </summary>
    [Serializable]
    [SerializableExtraType(typeof(ProjectItem))]
    public class ProjectGroup : ProjectItem
    {
        public string GroupName;

        public List<ProjectItem> Items = new List<ProjectItem>();

        public override string UserFriendlyName
        {
            get { return GroupName; }
            set { GroupName = value; }
        }

        public override int GetNumberOfServers()
        {
            return Items.Sum(item => item.GetNumberOfServers());
        }

        public void AddItem(ProjectItem item)
        {
            Items.Add(item);
        }

        /// <summary>
        /// The machines of this group and of all the groups inside it.
        /// </summary>
        public IEnumerable<MachineItem> GetAllMachines()
        {
            foreach (var item in Items)
            {
                if (item is MachineItem machine)
                    yield return machine;
                else if (item is ProjectGroup group)
                    foreach (var inner in group.GetAllMachines())
                        yield return inner;
            }
        }
    }

    /// <summary>
    /// A folder of queues that the user made in a machine's tree.
    /// </summary>
    [Serializable]
    public class CustomQueueFolder
    {
        public string FolderName;
    }
}
