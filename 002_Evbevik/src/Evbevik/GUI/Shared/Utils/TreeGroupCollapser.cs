/*
 * Groups sibling tree items that share a leading label segment under new collapsed-group nodes, or
 * undoes that grouping. HandleGrouping stores the separators and then walks the tree recursively
 * in one direction or the other. Grouping strips the shared prefix from each member's label and
 * recurses into the new group, so deeper shared segments nest further. Ungrouping resets member
 * labels and splices the members back into the parent's list where the group stood.
 */
using Evbevik.Common;
using System.Collections.Generic;

namespace Evbevik.GUI.Shared.Utils
{
    public class TreeGroupCollapser
    {
        /// <summary>
        /// Set on each HandleGrouping call and read by GetPrefix, so the private helpers rely on
        /// HandleGrouping having run first.
        /// </summary>
        private string[] separators;

        public void HandleGrouping(TreeItem treeItem, bool groupSimilarQueues, string[] separators, MachineItem machine)
        {
            this.separators = separators;
            if (groupSimilarQueues)
            {
                MakeGroups(treeItem, machine);
            }
            else
            {
                RemoveGrouping(treeItem);
            }
        }

        private void RemoveGrouping(TreeItem treeItem)
        {
            List<TreeItem> childItems = treeItem.GetChildItems();
            for (int i = 0; i < childItems.Count; i++)
            {
                var childItem = childItems[i];
                if (childItem.ItemType == TreeItemType.CollapsedGroup)
                {
                    childItem.GetChildItems().ForEach(ti => ti.ResetLabelToUngrouped());
                    // The group is replaced in place by its children. i-- makes the next pass
                    // start at the first spliced-in child, so those children are also checked
                    // recursively.
                    childItems.RemoveAt(i);
                    childItems.InsertRange(i, childItem.GetChildItems());
                    i--;
                }
                else
                {
                    RemoveGrouping(childItem);
                }
            }
        }

        private void MakeGroups(TreeItem treeItem, MachineItem machine)
        {
            var childItems = treeItem.GetChildItems();

            // Создаем предварительный словарь для быстрого доступа к префиксам
            var prefixMap = new Dictionary<string, string>(); // Путь элемента -> префикс
            var groupedItems = new Dictionary<string, List<TreeItem>>(); // Префикс -> список элементов

            // Разбиваем элементы на группы по префиксам перед основным циклом
            foreach (var item in childItems)
            {
                // Prefixes are computed from the labels before any are changed, because
                // RemovePrefix rewrites labels during the loop.
                var prefix = GetPrefix(item);
                prefixMap[item.TreePath] = prefix;
                if (!groupedItems.ContainsKey(prefix)) groupedItems[prefix] = new List<TreeItem>();
                groupedItems[prefix].Add(item);
            }

            for (int i = 0; i < childItems.Count; i++)
            {
                var childItem = childItems[i];
                var prefix = prefixMap[childItem.TreePath];

                // Labels like "(orders)" come from RemovePrefix when a whole label matched its
                // prefix. Skipping them stops such items from being grouped again.
                if (!string.IsNullOrEmpty(prefix) && !prefix.StartsWith("("))
                {
                    if (groupedItems.ContainsKey(prefix))
                    {
                        var group = groupedItems[prefix];
                        // A prefix shared by only one item is left ungrouped.
                        if (group.Count > 1)
                        {
                            TreeItem collapsedGroup = TreeItem.CreateForCollapsedGroup(prefix, machine, treeItem);
                            // The group node takes the slot of the group's first member, which is
                            // met first in list order. The Remove calls below then delete the
                            // other members, which come after it.
                            childItems[i] = collapsedGroup;

                            group.ForEach(iwsp =>
                            {
                                RemovePrefix(prefix, iwsp);
                                collapsedGroup.Add(iwsp);
                                childItems.Remove(iwsp);
                            });

                            childItem = collapsedGroup;
                        }
                    }
                }
                if (childItem.ChildCount > 0)
                {
                    // This recurses into the new group too, so its prefix-stripped children can be
                    // grouped by their next segment.
                    MakeGroups(childItem, machine);
                }
            }
        }

        private string GetPrefix(TreeItem item)
        {
            string text = item.TreeLabel;
            foreach (string separator in separators)
            {
                if (text.StartsWith(separator))
                {
                    // A leading separator is kept as part of the prefix. With "." as the
                    // separator, ".tmp.x" gives ".tmp".
                    text = separator + GetFirstPart(text.Substring(1), separator);
                }
                else
                {
                    if (text.Contains(separator))
                    {
                        // With "." as the separator, "orders.eu.in" gives "orders". Later
                        // separators narrow the result further. A label with no separator is
                        // returned whole.
                        text = GetFirstPart(text, separator);
                    }
                }
            }
            return text;
        }

        private void RemovePrefix(string prefix, TreeItem item)
        {
            // Example: prefix "orders" turns "orders.eu" into ".eu", and a label of just "orders"
            // becomes "(orders)".
            var newLabel = item.TreeLabel.Substring(prefix.Length);
            if (newLabel.Length == 0)
            {
                newLabel = "(" + prefix + ")";
            }
            item.TreeLabel = newLabel;
        }

        private string GetFirstPart(string text, string separator)
        {
            // Splits at most once and drops empty pieces. "a.b.c" gives "a", and a text made only
            // of separators gives "".
            string[] strArray = text.Split(new string[] { separator }, 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (strArray.Length > 0)
            {
                return strArray[0];
            }
            return "";
        }
    }
}
