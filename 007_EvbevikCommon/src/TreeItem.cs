/*
 * Builds and navigates the hierarchical model behind a tree of machines, queue groups, queues,
 * custom folders, project groups and RMQ vhosts, policies, bindings and shovels. Static factory
 * methods create each node kind, choosing its path segment, label, tab name, icon and payload in
 * Tag. Add links a child to its parent, and that parent chain drives FullPath, QueueType
 * inheritance and the machine lookups. FullPath is built lazily from the machine Id and each
 * ancestor's TreePath and cached per node, so ResetPathCache must run after anything that changes
 * a path. Displayed text is composed at read time from prefix, label and a live suffix getter, and
 * before DataContract serialization the node writes its id into its queue.
 */
using System;
using Evbevik.Common.Projects;
using System.Linq;
using System.Runtime.Serialization;
using Evbevik.Common.Utils;
using System.Collections.Generic;
using Evbevik.Common.Services;

namespace Evbevik.Common
{
    [DataContract]
    public class TreeItem
    {
        [DataMember]
        public string TreeLabel;
        private string UngroupedTreeLabel; // The TreeLabel before queue collapsing/grouping

        /// <summary>
        /// Path segment this item adds to FullPath; machine items use the machine Id instead.
        /// </summary>
        [DataMember]
        public string TreePath;
        [DataMember]
        public TreeItemType ItemType;
        [DataMember]
        public QueueIcon QueueIcon;
        [DataMember]
        public QueueIcon? ExpandedIcon;

        /// <summary>
        /// Payload whose runtime type drives the Queue, Machine, ProjectGroup, ProjectItem and
        /// CustomFolder accessors; each of them returns null when Tag is of another type.
        /// </summary>
        public object Tag;

        /// <summary>
        /// Filled by the first FullPath read and cleared only by ResetPathCache.
        /// </summary>
        private string cachedFullPath;

        /// <summary>
        /// Fallback tooltip, used only after ToolTipAction and an ITooltipProvider Tag yield
        /// nothing.
        /// </summary>
        private string toolTipText;
        public Func<object, string> ToolTipAction;

        [DataMember]
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        [DataMember]
        public string TabName;
        [DataMember]
        public bool AreChildrenLoaded = true;
        /// <summary>
        /// Serialized under the name "items"; adding through Add, AddRange or ReplaceChild is what
        /// sets each child's parent link.
        /// </summary>
        [DataMember(Name = "items")]
        private List<TreeItem> childItems = new List<TreeItem>();
        private string cachedFullTreePath;
        /// <summary>
        /// Evaluated on every TreeNodeText read, so counts stay current without rebuilding the
        /// item; null means no suffix.
        /// </summary>
        private Func<string> labelSuffixGetter;
        public string LabelPrefix = null;
        public bool ShowSuffix = true;
        public object TreeNode;
        /// <summary>
        /// Set by Add, AddRange, ReplaceChild and CreateForCollapsedGroup; null on roots, where the
        /// upward walks of FullPath, QueueType and ParentMachine stop.
        /// </summary>
        private TreeItem parent;

        /// <summary>
        /// Reachable only through the static Create methods; both labels start equal so
        /// ResetLabelToUngrouped can later restore the original.
        /// </summary>
        private TreeItem(string treePath, string treeLabel, string tabName, TreeItemType itemType, QueueIcon icon, object tag = null)
        {
            this.TreePath = treePath;
            this.UngroupedTreeLabel = this.TreeLabel = treeLabel;
            this.TabName = tabName;
            this.ItemType = itemType;
            this.QueueIcon = icon;
            this.Tag = tag;
            AddExpandedIcon(icon);
        }

        /// <summary>
        /// Copies this node's FullPath, which is serialized as "Id", into its queue's TreeId, so a
        /// serialized queue carries the same id as its node.
        /// </summary>
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            if (IsQueue)
            {
                Queue.TreeId = FullPath;
            }
        }

        /// <summary>
        /// Resolves in order: ToolTipAction(Tag), then an ITooltipProvider Tag, then toolTipText,
        /// then TabName; a null from one step falls through to the next.
        /// </summary>
        [DataMember]
        public string ToolTipText {
            get {
                string text = null;
                if (ToolTipAction != null)
                {
                    text = ToolTipAction(Tag);
                }
                if (text == null)
                {
                    if (Tag is ITooltipProvider)
                    {
                        text = ((ITooltipProvider)Tag).GetTooltip();
                    }
                }
                return text ?? toolTipText ?? TabName;
            }
        }

        /// <summary>
        /// Presets cachedFullPath to "NULL"; otherwise FullPath would compute "/NULL" for this
        /// parentless item.
        /// </summary>
        public static TreeItem CreateNull()
        {
            return new TreeItem("NULL", "NULL", "None", TreeItemType.None, QueueIcon.Computer)
            {
                cachedFullPath = "NULL"
            };
        }

        /// <summary>
        /// Example: item "orders" with a machine named "srv1" gives "orders at srv1"; a null
        /// machine leaves the name alone.
        /// </summary>
        private static string GetTabName(string item, MachineItem machine)
        {
            if (machine != null)
            {
                return item + " at " + machine.UserFriendlyName;
            }
            else
            {
                return item;
            }
        }
        /// <summary>
        /// Uses the friendly name for label, path and tab, but FullPath uses Machine.Id because
        /// IsMachineItem is true.
        /// </summary>
        public static TreeItem CreateForMachine(MachineItem machine)
        {
            string text = machine.UserFriendlyName;
            return new TreeItem(text, text, text, TreeItemType.Machine, QueueIcon.Computer, machine);
        }

        /// <summary>
        /// Replaces the list with a new one ordered by TreeLabel with the default string
        /// comparison; items with equal labels keep their relative order.
        /// </summary>
        public void SortChildren()
        {
            // items are serialized with DataConstract serializer, with still breaks iteration when tying to sort a collection
            childItems = childItems.OrderBy((ci) => { return ci.TreeLabel; }).ToList();   
        }

        public static TreeItem CreateForProjectGroup(ProjectGroup projectGroup)
        {
            return new TreeItem(projectGroup.GroupName, projectGroup.GroupName, projectGroup.GroupName, TreeItemType.ProjectGroup, QueueIcon.Folder, projectGroup);
        }

        /// <summary>
        /// Walks up past any CollapsedGroup ancestors to the first real parent; the item must have
        /// a parent, since parent is dereferenced without a null check.
        /// </summary>
        public TreeItem GetUncollapsedParent()
        {
            if (this.parent.ItemType == TreeItemType.CollapsedGroup)
            {
                return this.parent.GetUncollapsedParent();
            } else
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Clears cached paths of this item and all descendants first, since every descendant's
        /// FullPath includes this TreePath, then gives label, ungrouped label, path, tooltip and
        /// tab the new name.
        /// </summary>
        public void RenameForProjectGroup(string newName)
        {
            ResetPathCache();
            this.TreeLabel = this.UngroupedTreeLabel = this.TreePath = this.toolTipText = this.TabName = newName;
        }

        /// <summary>
        /// Links the child back to this item; a child whose FullPath was already cached keeps that
        /// value until ResetPathCache runs.
        /// </summary>
        public void Add(TreeItem childItem)
        {
            childItems.Add(childItem);
            childItem.parent = this;
        }

        public void AddRange(IEnumerable<TreeItem> childItems)
        {
            foreach (TreeItem childItem in childItems)
            {
                Add(childItem);
            }
        }

        /// <summary>
        /// Depth-first pre-order search of descendants only, this item not tested, comparing Tag by
        /// reference; returns the first match or null.
        /// </summary>
        public TreeItem FindChildWithTag(object tag)
        {
            foreach (TreeItem childItem in childItems)
            {
                if (childItem.Tag == tag)
                {
                    return childItem;
                }

                TreeItem foundItem = childItem.FindChildWithTag(tag);
                if (foundItem != null)
                {
                    return foundItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Same depth-first search as FindChildWithTag, matching TreePath by string equality.
        /// </summary>
        public TreeItem FindChildWithTreePath(string path)
        {
            foreach (TreeItem childItem in childItems)
            {
                if (childItem.TreePath == path)
                {
                    return childItem;
                }

                TreeItem foundItem = childItem.FindChildWithTreePath(path);
                if (foundItem != null)
                {
                    return foundItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search, matching only Queue items whose queue Path equals queuePath.
        /// </summary>
        public TreeItem FindChildWithQueuePath(string queuePath)
        {
            foreach (TreeItem childItem in childItems)
            {
                if (childItem.IsQueue && childItem.Queue.Path == queuePath)
                {
                    return childItem;
                }

                TreeItem foundItem = childItem.FindChildWithQueuePath(queuePath);
                if (foundItem != null)
                {
                    return foundItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Tests this item, then descends only while fullPath starts with this FullPath. Example:
        /// seeking "/m1/Private/orders" from "/m1" enters its children, and a child "/m1/Public" is
        /// left without visiting its subtree; the first non-null child result ends the search.
        /// </summary>
        public TreeItem FindChildWithFullPath(string fullPath)
        {
            if (this.FullPath == fullPath)
            {
                return this;
            }
            if (fullPath.StartsWith(this.FullPath))
            {
                foreach (TreeItem childItem in childItems)
                {
                    TreeItem foundItem = childItem.FindChildWithFullPath(fullPath);
                    if (foundItem != null)
                    {   // only if foundItem is not null, the correct branch is in this childItem - don't check other children
                        return foundItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Stores queueType in Properties so QueueType on this group, and on descendants without
        /// their own value, resolves to it.
        /// </summary>
        public static TreeItem CreateForQueueingGroup(string name, MachineItem machine, QueueIcon iconClosed, QueueType queueType, object tag = null)
        {
            TreeItem item = new TreeItem(name, name, GetTabName(name, machine), TreeItemType.QueueGroup, iconClosed, tag)
            {
                Properties =
                                {
                                    ["QueueType"] = queueType
                                },
                Tag = tag,
            };

            return item;
        }

        public static TreeItem CreateCustomFolderRoot(MachineItem machine)
        {
            // Path segment "CustomFolders" differs from the shown label "Custom folders".
            return new TreeItem("CustomFolders", "Custom folders", GetTabName("Custom folders", machine), TreeItemType.CustomFolderRoot, QueueIcon.FolderCustom);
        }

        public static TreeItem CreateForCustomFolder(CustomQueueFolder folder, MachineItem machine)
        {
            string name = folder.FolderName;
            TreeItem item = new TreeItem(name, name, GetTabName(name, machine), TreeItemType.CustomFolder, QueueIcon.Folder)
            {
                toolTipText = "Custom folder " + GetTabName(name, machine),
                Tag = folder,
            };

            // The suffix shows the summed count of the folder's direct queues, computed the same
            // way as for a collapsed group.
            item.labelSuffixGetter = () => { return item.GetCollapsedGroupSuffix(); };

            return item;
        }

        public static TreeItem CreateForCollapsedGroup(string name, MachineItem machine, TreeItem parentItem)
        {
            // The path segment gets " (colapsed)" appended so its FullPath differs from an item
            // with the plain name.
            TreeItem item = new TreeItem(name + " (colapsed)", name, GetTabName(name, machine), TreeItemType.CollapsedGroup, QueueIcon.Folder)
            {
                toolTipText = "Queues starting with: " + name
            };

            item.labelSuffixGetter = () => { return item.GetCollapsedGroupSuffix(); } ;

            // Only the parent link is set; the group is not added to parentItem's children, yet
            // its FullPath is built under parentItem.
            item.parent = parentItem;

            return item;
        }

        /// <summary>
        /// Sums Count over direct queues, not subqueues, that have a non-empty SuffixForTree.
        /// Example: counts 5, 7 and 2 with suffixes on the first two give " (12)"; no queue with a
        /// suffix gives an empty string.
        /// </summary>
        private string GetCollapsedGroupSuffix()
        {
            List<QueueDataInfo> queueList = this.GetChildQueuesWithoutSubqueues().ToList();
            bool anyHasSuffix = false;
            long sum = 0;
            foreach (QueueDataInfo queue in queueList)
            {
                if (!string.IsNullOrEmpty(queue.SuffixForTree))
                {
                    anyHasSuffix = true;
                    sum += queue.Count;
                }
            }
            if (anyHasSuffix)
            {
                return " (" + sum + ")";
            }
            return "";
        }

        public static TreeItem CreateForQueue(QueueDataInfo queue)
        {
            // Path segment is the DisplayName and the label the NameForTree; the suffix is read
            // from the queue on each render.
            TreeItem item = new TreeItem(queue.DisplayName, queue.NameForTree, GetTabName(queue.NameForTab, queue.Machine), TreeItemType.Queue, queue.DefaultIcon, queue);
            item.labelSuffixGetter = () => { return queue.SuffixForTree; };
            return item;
        }

        public static TreeItem CreateForCustomFolderQueue(QueueDataInfo queue)
        {
            // Differs from CreateForQueue only in using the queue Path as path segment.
            TreeItem item = new TreeItem(queue.Path, queue.NameForTree, GetTabName(queue.NameForTab, queue.Machine), TreeItemType.Queue, queue.DefaultIcon, queue);
            item.labelSuffixGetter = () => { return queue.SuffixForTree; };
            return item;
        }


        public static TreeItem CreateForRMQVHost(string vhostName, MachineItem machine, object vhost)
        {
            string label = "VHost: " + vhostName;
            return new TreeItem(label, label, GetTabName(label, machine), TreeItemType.RMQVhost, QueueIcon.VirtualHost, vhost);
        }

        public static TreeItem CreateForRMQAdmin(MachineItem machine)
        {
            var item = new TreeItem("Policies", "Policies", GetTabName("Policies", machine), TreeItemType.RMQAllPolices, QueueIcon.Folder);
            item.toolTipText = "User and operator policies";
            return item;
        }

        public static TreeItem CreateForRMQPolicies(string policyGroupName, TreeItemType treeItemType, object[] policies, MachineItem machine)
        {
            TreeItem item = new TreeItem(policyGroupName, policyGroupName, GetTabName(policyGroupName, machine),
                treeItemType, QueueIcon.Policies, policies);
            // Counts the array passed in, so 3 policies give " (3)".
            item.labelSuffixGetter = () => { return " (" + policies.Length + ")"; };
            return item;
        }

        public static TreeItem CreateForRMQPolicy(string name, TreeItemType treeItemType, object policy)
        {
            return new TreeItem(name, name, name, treeItemType, QueueIcon.Policies, policy);
        }

        public static TreeItem CreateForRMQBinding(string name, object binding)
        {
            return new TreeItem(name, name, name, TreeItemType.RMQBinding, QueueIcon.Topic, binding);
        }

        public static TreeItem CreateForRMQShovels(string name, object shovels)
        {
            return new TreeItem(name, name, name, TreeItemType.RMQShovels, QueueIcon.Shovel, shovels);
        }

        [DataMember]
        public string TreeNodeText
        {
            get
            {
                // Prefix, label and optional suffix joined; example: prefix "* ", label "orders"
                // and suffix " (3)" give "* orders (3)".
                string text = TreeLabel;
                if (LabelPrefix != null)
                {
                    text = LabelPrefix + text;
                }
                if (ShowSuffix && labelSuffixGetter != null)
                {
                    text = text + labelSuffixGetter();
                }
                return text;
            }
        }

        #region c

        /// <summary>
        /// Pre-order list of every queue in this subtree, this item included, and queues nested
        /// below queues as well.
        /// </summary>
        public List<QueueDataInfo> GetAllQueuesAndSubqueues()
        {
            List<QueueDataInfo> list = new List<QueueDataInfo>();
            AddAllQueuesAndSubqueues(list);
            return list;
        }

        private void AddAllQueuesAndSubqueues(List<QueueDataInfo> list)
        {
            if (IsQueue)
            {
                list.Add(Queue);
            }

            foreach (TreeItem childItem in childItems)
            {
                childItem.AddAllQueuesAndSubqueues(list);
            }
        }

        // subqueue is a queue nested below another queue
        public IEnumerable<QueueDataInfo> GetChildQueuesWithoutSubqueues()
        {
            // Starts at the children, so this item itself is never included, even when it is a
            // queue.
            List<QueueDataInfo> list = new List<QueueDataInfo>();
            foreach (TreeItem childItem in childItems)
            {
                childItem.AddChildQueuesWithoutSubqueues(list);
            }
            return list;
        }

        /// <summary>
        /// Stops descending at the first queue on each branch, which leaves out that queue's
        /// subqueues.
        /// </summary>
        private void AddChildQueuesWithoutSubqueues(List<QueueDataInfo> list)
        {
            if (IsQueue)
            {
                list.Add(Queue);
                return;
            }

            foreach (TreeItem childItem in childItems)
            {
                childItem.AddChildQueuesWithoutSubqueues(list);
            }
        }

        public IEnumerable<TreeItem> GetUncollapsedTreeItems()
        {
            List<TreeItem> list = new List<TreeItem>();
            AddtUncollapsedItems(list);
            return list;
        }

        /// <summary>
        /// A non-collapsed item adds only itself; a collapsed group is replaced by its children,
        /// recursively, so nested collapsed groups dissolve too, while descendants of non-collapsed
        /// items are not added.
        /// </summary>
        public void AddtUncollapsedItems(List<TreeItem> list)
        {
            if (this.ItemType == TreeItemType.CollapsedGroup)
            {
                foreach (TreeItem childItem in childItems)
                {
                    childItem.AddtUncollapsedItems(list);
                }
            }
            else
            {
                list.Add(this);
            }
        }

        public void ResetLabelToUngrouped()
        {
            // Restores the label set at construction or by RenameForProjectGroup, undoing grouping
            // renames.
            this.TreeLabel = this.UngroupedTreeLabel;
        }

        // Passed to the treeview, full path via tree nodes, then used for fast lookup.  Must contain the machine ID
        [DataMember(Name = "Id")]
        public string FullPath
        {
            get
            {
                if (cachedFullPath != null)
                {
                    return cachedFullPath;
                }
                // Parent path plus "/" plus this segment, recursively to the root. Example:
                // machine Id "m1", group path "Private" and queue "orders" give
                // "/m1/Private/orders"; every node visited caches its own result.
                string path = "";
                if (parent != null)
                {
                    path = parent.FullPath;
                }
                if (IsMachineItem)
                {
                    path += "/" + Machine.Id;
                }
                else
                {
                    path += "/" + TreePath;
                }
                cachedFullPath = path;
                return path;
            }
        }

        /// <summary>
        /// Recurses into all descendants because each child path embeds its parent's.
        /// </summary>
        public void ResetPathCache() {
            cachedFullPath = null;
            childItems.ForEach((item) => { item.ResetPathCache(); });
        }

        /// <summary>
        /// Follows the first child at each level down to a leaf; returns this item when it has no
        /// children.
        /// </summary>
        public TreeItem FindFirstChildAtLowestLevel()
        {
            if (childItems.Count > 0)
            {
                return childItems[0].FindFirstChildAtLowestLevel();
            }
            else
            {
                return this;
            }
        }

        public TreeItem Parent
        {
            get
            {
                return parent;
            }
        }

        /// <summary>
        /// Includes this item when its type matches, then all matching descendants in pre-order.
        /// </summary>
        public List<TreeItem> GetChildrenOfType(TreeItemType type)
        {
            List<TreeItem> childrenOfType = new List<TreeItem>();
            this.AddChildrenOfType(type, childrenOfType);
            return childrenOfType;
        }

        private void AddChildrenOfType(TreeItemType type, List<TreeItem> foundItems)
        {
            if (this.ItemType == type)
            {
                foundItems.Add(this);
            }
            foreach (TreeItem item in childItems)
            {
                item.AddChildrenOfType(type, foundItems);
            }
        }

        public void ClearChildItems()
        {
            childItems.Clear();
        }

        /// <summary>
        /// Returns the live list, not a copy; items added to it directly get no parent link.
        /// </summary>
        public List<TreeItem> GetChildItems()
        {
            return childItems;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside 0 to ChildCount-1.
        /// </summary>
        public TreeItem GetChildItem(int index)
        {
            return childItems[index];
        }

        public int ChildCount
        {
            get
            {
                return childItems.Count;
            }
        }

        public QueueDataInfo Queue
        {
            get
            {
                return Tag as QueueDataInfo;
            }
        }

        [DataMember]
        public string QueuePath
        {
            get
            {
                return Queue?.Path;
            }
        }

        public bool IsQueue
        {
            get
            {
                return ItemType == TreeItemType.Queue;
            }
        }


        [DataMember]
        public QueueType QueueType
        {
            get
            {
                // Queue items use their queue's type and a collapsed group with queues its first
                // direct queue's. Otherwise the "QueueType" property wins, then the parent's
                // resolved type, and Unknown becomes Private. Example: a folder under a group
                // marked Public gets Public; with no property anywhere up the chain it gets
                // Private.
                if (IsQueue)
                {
                    return Queue.QueueType;
                }
                if (IsCollapsedGroup)
                {
                    QueueDataInfo[] children = GetChildQueuesWithoutSubqueues().ToArray();
                    if (children.Length > 0)
                    {
                        return children[0].QueueType;
                    }
                }
                QueueType qt = QueueType.Unknown;
                if (Properties.ContainsKey("QueueType"))
                {
                    qt = (QueueType)Properties["QueueType"];
                }
                else if (parent != null)
                {
                    qt = parent.QueueType;
                }
                if (qt == QueueType.Unknown)
                {
                    qt = QueueType.Private;
                }
                return qt;
            }
        }

        /// <summary>
        /// Swaps the first reference-equal child and links the new one; the old item keeps its
        /// parent reference, and nothing happens when oldItem is absent.
        /// </summary>
        public void ReplaceChild(TreeItem oldItem, TreeItem newItem)
        {
            for (int i = 0; i < childItems.Count; i++)
            {
                if (childItems[i] == oldItem)
                {
                    childItems[i] = newItem;
                    childItems[i].parent = this;
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the first reference-equal child; an absent item is ignored and the removed item
        /// keeps its parent link.
        /// </summary>
        public void RemoveChild(TreeItem itemToRemove)
        {
            for (int i = 0; i < childItems.Count; i++)
            {
                if (childItems[i] == itemToRemove)
                {
                    childItems.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Maps closed-folder icons to their opened variants; any other icon leaves ExpandedIcon
        /// unset.
        /// </summary>
        private void AddExpandedIcon(QueueIcon icon)
        {
            switch (icon)
            {
                case QueueIcon.Folder:
                    ExpandedIcon = QueueIcon.FolderOpened;
                    break;
                case QueueIcon.FolderPrivate:
                    ExpandedIcon = QueueIcon.FolderPrivateOpened;
                    break;
                case QueueIcon.FolderOutgoing:
                    ExpandedIcon = QueueIcon.FolderOutgoingOpened;
                    break;
                case QueueIcon.FolderCustom:
                    ExpandedIcon = QueueIcon.FolderCustomOpened;
                    break;
            }
        }

        #region Debug tools

        /// <summary>
        /// Indented outline with one line per item and two more spaces for each depth level.
        /// </summary>
        public string Debug(string prefix = "")
        {
            string txt = prefix + TreeLabel + Environment.NewLine;
            foreach (TreeItem childItem in childItems)
            {
                txt += childItem.Debug(prefix + "  ");
            }
            return txt;
        }
        #endregion

        #region

        /// <summary>
        /// Includes this item; walks up through parents and returns null when no ancestor has the
        /// type.
        /// </summary>
        public TreeItem FindParentOfType(TreeItemType type)
        {
            if (ItemType == type)
            {
                return this;
            }
            if (parent != null)
            {
                return parent.FindParentOfType(type);
            }
            return null;
        }

        public bool IsProjectGroup
        {
            get
            {
                return ItemType == TreeItemType.ProjectGroup;
            }
        }

        public ProjectGroup ProjectGroup
        {
            get
            {
                return Tag as ProjectGroup;
            }
        }

        public bool IsProjectItem
        {
            get
            {
                // Tests the Tag's runtime type, not ItemType.
                return Tag is ProjectItem;
            }
        }

        public ProjectItem ProjectItem
        {
            get
            {
                return Tag as ProjectItem;
            }
        }

        public bool IsQueueGroup
        {
            get
            {
                return this.ItemType == TreeItemType.QueueGroup || this.ItemType == TreeItemType.CollapsedGroup;
            }
        }

        public bool IsMSMQUserQueueGroup
        {
            // Uses the resolved QueueType, so a group without its own property can qualify through
            // an ancestor's.
            get { return IsQueueGroup && (this.QueueType == QueueType.Outgoing || this.QueueType == QueueType.RemotePrivate || this.QueueType == QueueType.Public); }
        }

        public bool IsMachineItem
        {
            get
            {
                return ItemType == TreeItemType.Machine;
            }
        }

        public MachineItem Machine
        {
            get
            {
                return Tag as MachineItem;
            }
        }

        public bool IsRMQVhost
        {
            get
            {
                return ItemType == TreeItemType.RMQVhost;
            }
        }

        public bool IsSpecificPolicyGroup
        {
            get
            {
                return ItemType == TreeItemType.RMQUserPolicies || ItemType == TreeItemType.RMQOperatorPolicies;
            }
        }

        public bool IsSpecificPolicy
        {
            get
            {
                return ItemType == TreeItemType.RMQUserPolicy || ItemType == TreeItemType.RMQOperatorPolicy;
            }
        }

        public bool IsBindingGroup
        {
            get
            {
                // Compares the current TreeLabel, so the check follows any relabeling of the item.
                return ItemType == TreeItemType.QueueGroup && TreeLabel == "Bindings";
            }
        }

        public bool IsCustomFolder
        {
            get
            {
                return ItemType == TreeItemType.CustomFolder;
            }
        }

        public CustomQueueFolder CustomFolder
        {
            get
            {
                return Tag as CustomQueueFolder;
            }
        }

        public bool IsCustomFolderRoot
        {
            get
            {
                return ItemType == TreeItemType.CustomFolderRoot;
            }
        }

        public bool IsCollapsedGroup
        {
            get
            {
                return ItemType == TreeItemType.CollapsedGroup;
            }
        }

        #endregion

        public MachineItem ParentMachine
        {
            get
            {
                // A queue answers with its own queue's machine without walking up; other items
                // take the nearest machine item above, or null.
                if (IsQueue)
                {
                    return Queue.Machine;
                } else if (IsMachineItem)
                {
                    return Machine;
                }
                                    else if (parent != null)
                {
                    return parent.ParentMachine;
                }
                return null;
            }
        }

        public TreeItem ParentMachineTreeItem
        {
            get
            {
                // Returns the nearest Machine-type node at or above this one, or null when there
                // is none.
                if (IsMachineItem)
                {
                    return this;
                }
                else if (parent != null)
                {
                    return parent.ParentMachineTreeItem;
                }
                return null;
            }
        }
        #endregion
    }
}
