/*
 * Helpers that pull typed data from a tree item's Tag and walk up the tree to find the enclosing
 * virtual-host node.
 */
using Evbevik.Common;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Services;
using EasyNetQ.Management.Client.Model;

namespace Evbevik.GUI.Shared.Utils
{

    public class SpecificTreeItem
    {
        public static RMQVhost GetRMQVhost(TreeItem treeItem)
        {
            // Uses as, so a Tag of another type returns null.
            return treeItem.Tag as RMQVhost;
        }

        public static RawPolicy GetPolicy(TreeItem item)
        {
            // A direct cast, so a Tag of any other type throws InvalidCastException instead of
            // returning null.
            return (RawPolicy)item.Tag;
        }

        public static RMQBinding GetBinding(TreeItem childItem)
        {
            return (RMQBinding)childItem.Tag;
        }

        public static TreeItem FindParentVhostItem(TreeItem item)
        {
            if (item.ItemType == TreeItemType.RMQVhost) return item;
            // The climb stops with null at the root, at an item with no parent, or just below the
            // machines holder, so it never searches above a machine.
            if (item.ItemType == TreeItemType.Root || item.Parent == null || item.Parent.ItemType == TreeItemType.MachinesHolderItem) return null;
            return FindParentVhostItem(item.Parent);
        }

        public static RMQVhost FindParentVhost(TreeItem targetRootItem)
        {
            var item = FindParentVhostItem(targetRootItem);
            return item == null ? null : GetRMQVhost(item);
        }
    }
}
