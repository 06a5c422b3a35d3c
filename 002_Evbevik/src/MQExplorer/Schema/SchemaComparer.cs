/*
 * Builds a ComparedTreeItem tree that lines up an imported schema tree with the current machine's
 * tree. CompareSchemas first checks that both trees use the same messaging system, then finds
 * where to start in each tree and lets the importer adjust the imported items. It then recurses
 * through the children, pairing items by label, and each pair with equal labels gets its
 * differences from the importer. After the walk, the importer prepares the imported items for the
 * target.
 */
using Evbevik.Common;
using Evbevik.GUI.Shared.Schema;
using Evbevik.GUI.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MQExplorer.Schema
{
	public class SchemaComparer
	{
		TreeItem importedSchema, currentSchema;
		BaseSchemaImporter schemaImporter;

		/// <summary>
		/// The importer is chosen by the target machine's messaging system and serves every
		/// comparison this instance makes.
		/// </summary>
		public SchemaComparer(MachineItem machine, TreeItem importedSchema, TreeItem currentSchema)
		{
			this.importedSchema = importedSchema;
			this.currentSchema = currentSchema;
			this.schemaImporter = SchemaFactoriesRepository.Instance.GetSpecificImporter(machine.MessagingSystemType, machine);
		}

		public ComparedTreeItem CompareSchemas(TreeItem startComparingFromThisItem, string startComparisonChild = null, QueueDataInfo additionalTargetQueue = null)
		{
			CheckIfSchemasCanBeCompared();

			var startItemInCurrent = FindStartItemInCurrentTree(currentSchema, startComparingFromThisItem, startComparisonChild);
			// The imported start is null when no equivalent exists. The root then has only a
			// current side, and all current children come out as current-only.
			var startItemInImported = FindFirstEquivalentItem(importedSchema, startItemInCurrent);

			schemaImporter.PrepareImportedItemsBeforeCompare(startItemInImported, startItemInCurrent, additionalTargetQueue);

			var rootCurrentItem = startItemInCurrent ?? currentSchema;
			var comparisonRoot = new ComparedTreeItem(startItemInImported, rootCurrentItem);

			CompareChildren(comparisonRoot);

			schemaImporter.PrepareImportedItemsToWorkOnTarget(comparisonRoot, startItemInCurrent, additionalTargetQueue);

			return comparisonRoot;
		}

		/// <summary>
		/// Depth-first, pre-order search for the first item that stands for the same place as
		/// searchedItem. Queue groups match on equal labels, or when both are MSMQ user queue
		/// groups. Policy groups match whatever their names, and any other item matches on item
		/// type alone. A group counts only when the candidate has children.
		/// </summary>
		private TreeItem FindFirstEquivalentItem(TreeItem item, TreeItem searchedItem)
		{
			if (item.ChildCount > 0 && item.IsQueueGroup && searchedItem.IsQueueGroup)
			{
				//different queue groups can be merged if they have same names (ie. local/cluster queue managers, user msmq queues...)
				if (item.TreeLabel == searchedItem.TreeLabel)
					return item;
				else if (item.IsMSMQUserQueueGroup && searchedItem.IsMSMQUserQueueGroup)
					return item;
			}
			else if (item.ChildCount > 0 && item.IsSpecificPolicyGroup && searchedItem.IsSpecificPolicyGroup)
			{
				return item;	// policy groups match (which may have different names)
			}
			else if(item.ItemType == searchedItem.ItemType && !item.IsQueueGroup && !item.IsSpecificPolicyGroup)
			{
				return item;
			}

			foreach (var child in item.GetChildItems())
			{
				var equivalent = FindFirstEquivalentItem(child, searchedItem);
				if (equivalent != null)
					return equivalent;
			}

			return null;
		}

		private void CheckIfSchemasCanBeCompared()
		{
			var targetMachine = currentSchema.Machine;
			var importMachine = importedSchema.Machine;

			if (importMachine == null)
				throw new SchemaComparisonException("Invalid schema - machine type not specified");

			if (importMachine.MessagingSystemType != targetMachine.MessagingSystemType)
				throw new SchemaComparisonException($"Cannot import {importMachine.MessagingSystemType} schema into {targetMachine.MessagingSystemType}");
		}

		/// <summary>
		/// The sorted merge runs only when both sides exist and both child lists are already in
		/// strictly ascending label order; otherwise children are matched by name lookup.
		/// </summary>
		private void CompareChildren(ComparedTreeItem comparedItem)
		{
			if (comparedItem.ImportedItem != null && comparedItem.CurrentItem != null &&
				IsOrdered(comparedItem.ImportedItem.GetChildItems()) &&
				IsOrdered(comparedItem.CurrentItem.GetChildItems()))
				CompareOrderedChildren(comparedItem);
			else
				CompareUnorderedChildren(comparedItem);
		}

		private void CompareOrderedChildren(ComparedTreeItem comparedItem)
		{
			var importedChildren = comparedItem.ImportedItem != null ? comparedItem.ImportedItem.GetChildItems().OrderBy(a => a.TreeLabel).ToArray() : new TreeItem[0];
			var currentChildren = comparedItem.CurrentItem != null ? comparedItem.CurrentItem.GetChildItems().OrderBy(a => a.TreeLabel).ToArray() : new TreeItem[0];

			int iImp = 0, iCur = 0;

			// Merges two sorted lists, comparing labels while ignoring case. With imported A, C
			// and current B, C: A sorts before B and is kept as import-only, then B sorts before C
			// and is kept as current-only, then C matches C.
			while (iImp < importedChildren.Length || iCur < currentChildren.Length)
			{
				TreeItem importedChild = iImp < importedChildren.Length ? importedChildren[iImp] : null;
				TreeItem currentChild = iCur < currentChildren.Length ? currentChildren[iCur] : null;

				ComparedTreeItem resultItem;
				if (importedChild != null && currentChild != null)
				{
					var result = String.Compare(importedChild.TreeLabel, currentChild.TreeLabel, true);
					if (result == 0)
					{
						iImp++; iCur++;
						resultItem = CompareItemsWithEqualNames(importedChild, currentChild);
					}
					else if (result < 0)
					{
						iImp++;
						resultItem = new ComparedTreeItem(importedChild, null);
					}
					else
					{
						iCur++;
						resultItem = new ComparedTreeItem(null, currentChild);
					}
				}
				else if (importedChild != null)
				{
					iImp++;
					resultItem = new ComparedTreeItem(importedChild, null);
				}
				else
				{
					iCur++;
					resultItem = new ComparedTreeItem(null, currentChild);
				}

				comparedItem.Add(resultItem);
				CompareChildren(resultItem);
			}
		}

		/// <summary>
		/// Labels must match exactly, including case. A matched imported child is removed from the
		/// pool, so duplicate labels pair one to one. Current children come first in their own
		/// order, followed by any imported children left unmatched.
		/// </summary>
		private void CompareUnorderedChildren(ComparedTreeItem comparedItem)
		{
			var importedChildren = comparedItem.ImportedItem != null ? comparedItem.ImportedItem.GetChildItems().ToList() : new List<TreeItem>();
			var currentChildren = comparedItem.CurrentItem != null ? comparedItem.CurrentItem.GetChildItems().ToList() : new List<TreeItem>();

			foreach (var currentChild in currentChildren)
			{
				ComparedTreeItem resultItem;

				var importedChild = importedChildren.Where(ic => (ic.TreeLabel == currentChild.TreeLabel)).FirstOrDefault();

				if (importedChild != null)
				{
					importedChildren.Remove(importedChild);
					resultItem = CompareItemsWithEqualNames(importedChild, currentChild);
				}
				else
				{
					resultItem = new ComparedTreeItem(null, currentChild);
				}

				comparedItem.Add(resultItem);
				CompareChildren(resultItem);
			}

			foreach (var importedChild in importedChildren)
			{
				var resultItem = new ComparedTreeItem(importedChild, null);
				comparedItem.Add(resultItem);
				CompareChildren(resultItem);
			}
		}


		private ComparedTreeItem CompareItemsWithEqualNames(TreeItem importedItem, TreeItem currentItem)
		{
			var differences = schemaImporter.GetDifferences(importedItem, currentItem);
		
			return new ComparedTreeItem(importedItem, currentItem, differences);
		}
		

		/// <summary>
		/// Returns true for null, empty or single-item lists. Otherwise each label must sort
		/// strictly after the previous one, ignoring case, so "a", "B" passes while "B", "a" or two
		/// equal labels fail.
		/// </summary>
		public bool IsOrdered(List<TreeItem> list)
		{
			if (list != null && list.Count > 1)
			{
				for (int i = 1; i < list.Count; i++)
				{
					if (String.Compare(list[i - 1].TreeLabel, list[i].TreeLabel, true) >= 0)
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Adds one entry to itemDifference for each field whose formatted values differ, creating
		/// a Modify change for the imported item on the first difference. Passing the result back
		/// in lets allowed and forbidden field lists collect into one change. Returns null when
		/// there is no difference and none was passed in.
		/// </summary>
		public static SchemaChange CompareFields(TreeItem importedItem, TreeItem currentItem, List<DisplayableField> fields, bool allowedChanges, SchemaChange itemDifference = null)
		{
			if (fields != null)
			{
				foreach (var field in fields)
				{
					// With no current item, the field's default is used as the current value, so
					// an imported value equal to the default gives no difference.
					string currentValue = (currentItem != null) ?
						field.GetFormattedValue(field.GetValue(currentItem.Tag)) :
						field.GetFormattedValue(field.DefaultValue);

					var importedValue = field.GetFormattedValue(field.GetValue(importedItem.Tag));

					// Fields that are empty on both sides are skipped. A current 10 and an
					// imported 20 go to ForbiddenChanges when allowedChanges is false, which makes
					// SchemaChange.IsConflict true.
					if (!String.IsNullOrEmpty(currentValue) || !String.IsNullOrEmpty(importedValue))
					{
						if (!String.Equals(currentValue, importedValue, StringComparison.InvariantCulture))
						{
							if (itemDifference == null)
								itemDifference = SchemaChange.ModifiedItem(importedItem);

							var modifiedProperty = new ModifiedSchemaProperty(field, importedValue, currentValue);

							if (allowedChanges)
							{
								itemDifference.AllowedChanges.Add(modifiedProperty);
							}
							else
							{
								itemDifference.ForbiddenChanges.Add(modifiedProperty);
							}
						}
					}
				}
			}

			return itemDifference;
		}

		/// <summary>
		/// Finds the start item's position in the current tree. It collects the TreePath of each
		/// ancestor below the machine node, skipping folders, reverses the list, and follows it
		/// down from the root. For a queue Q in group G with child x, the path becomes G, Q, x. A
		/// missing step throws ApplicationException, and an empty path returns the root.
		/// </summary>
		private TreeItem FindStartItemInCurrentTree(TreeItem currentTree, TreeItem startComparingFromThisItem, string startComparisonChild)
		{
			var pathToStart = new List<string>();

			if (startComparisonChild != null)
			{
				pathToStart.Add(startComparisonChild);
			}

			var currentParent = startComparingFromThisItem;
			while (currentParent != null && currentParent.ItemType != TreeItemType.Machine)
			{
				if (currentParent.ItemType != TreeItemType.Folder)
				{
					pathToStart.Add(currentParent.TreePath);
				}

				currentParent = currentParent.Parent;
			}
			pathToStart.Reverse();

			var currentPart = currentTree;

			foreach (string part in pathToStart)
			{
				var newPart = currentPart.FindChildWithTreePath(part);
				if (newPart != null)
				{
					currentPart = newPart;
				}
				else
				{
					throw new ApplicationException("Could not find path in a tree " + part);
				}
			}

			return currentPart;
		}
	}
}
