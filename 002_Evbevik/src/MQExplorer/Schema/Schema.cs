/*
 * Provides the shared JSON export and import base for messaging-system schemas, plus the tree that
 * records how an imported schema differs from the current one. An exporter writes a header and
 * each queue's non-default properties. GetSpecificImporter reads that header back to pick an
 * importer, and ImportProperties fills any absent property with its default. ComparedTreeItem
 * nodes pair imported and current items and carry the differences the importer reported, while
 * SchemaChange and ModifiedSchemaProperty hold those differences as display strings.
 */
using Evbevik.Common.Services;
using System.Threading.Tasks;
using Evbevik.GUI.Shared.Schema;
using Newtonsoft.Json.Linq;
using Evbevik.Common;
using Evbevik.Common.Utils;
using System.Collections;
using System.Linq;
using System;
using System.Collections.Generic;
using MQExplorer.UI.Misc;
using Evbevik.GUI.Shared.Utils;
using System.ComponentModel;
using System.IO;
using Evbevik.Common.Utils.Json;
using MessageProxyLib.EventLog;

namespace MQExplorer.Schema
{
	public abstract class BaseSchemaExporter
	{
		public abstract Task ExportMachineToJsonAsync(JObject json, MQExplorer.Utils.IWorker worker);
		public abstract Task<SchemaType> ExportSelectedItemsToJsonAsync(JObject json, List<TreeItem> treeItems, MQExplorer.Utils.IWorker worker);
		public abstract bool IsExportAvailable(Evbevik.Common.QueueType queueType);
		public abstract Task<SchemaType> ExportQueuesToJsonAsync(JObject json, IEnumerable<QueueDataInfo> queues, MQExplorer.Utils.IWorker worker);

		/// <summary>
		/// These three header fields are the ones GetSpecificImporter reads back, so their names
		/// must stay in step with it.
		/// </summary>
		public virtual void SetHeader(JObject json, MachineItem machine, SchemaType schemaType)
		{
			json["MachineName"] = machine.MachineName;
			json["MessagingSystem"] = machine.MessagingSystemType.ToString();
			json["SchemaType"] = schemaType.ToString();
		}

		protected void ExportQueues(JArray queuesArray, IEnumerable<QueueDataInfo> queues, List<DisplayableField> queueFields)
		{
			foreach (var queue in queues)
			{
				var json = ExportQueue(queue, queueFields);
				queuesArray.Add(json);
			}
		}

		/// <summary>
		/// Name is always written from the display name; with no field list the queue object holds
		/// nothing else.
		/// </summary>
		protected JObject ExportQueue(QueueDataInfo queue, List<DisplayableField> queueFields)
		{
			var json = new JObject();
			json["Name"] = queue.DisplayName;

			if (queueFields != null)
			{
				ExportProperties(json, queue, queueFields);
			}

			return json;
		}

		/// <summary>
		/// Values that are null or equal to the field's default are left out. ImportProperties sets
		/// such absent properties back to the default, so a round trip gives the same values.
		/// </summary>
		protected void ExportProperties(JObject json, object objectWithProps, List<DisplayableField> propertiesToExport)
		{
			foreach (var importableProp in propertiesToExport)
			{
				var value = importableProp.GetValue(objectWithProps);
				if (value != null && !Object.Equals(value, importableProp.DefaultValue))
				{
					json[importableProp.PropertyName] = JToken.FromObject(value, JsonUtil.Serializer);
				}
			}
		}

		
	}

	public abstract class BaseSchemaImporter
	{
		public abstract MachineItem ImportFromJson(JObject json);
		public abstract Task CreateObjectAsync(MachineItem targetMachine, TreeItem treeItem, MQExplorer.Utils.IWorker worker);
		public abstract Task UpdateObjectAsync(MachineItem targetMachine, SchemaChange change, MQExplorer.Utils.IWorker worker);
		public abstract SchemaChange GetDifferences(TreeItem importedItem, TreeItem currentItem);
		public abstract void PrepareImportedItemsToWorkOnTarget(ComparedTreeItem comparisonRoot, TreeItem targetRootItem, QueueDataInfo additionalTargetQueue);
	
		/// <summary>
		/// Here we set machine name is from imported
		/// </summary>
		public abstract void SetMachineName(string name);
		public abstract Task LoadMissingDataAsync(IBrokerService machineService, MachineItem machine, TreeItem startComparingFromThisItem, MQExplorer.Utils.IWorker worker);
		public abstract string TextThatCanBeExcluded();
		public abstract bool CanItemBeExcluded(TreeItem importedItem);
		public abstract void RenameQueue(QueueDataInfo queue, string newName);
		public abstract void PrepareImportedItemsBeforeCompare(TreeItem importedRoot, TreeItem targetTreeItem, QueueDataInfo additionalTargetQueue);

		/// <summary>
		/// Any failure while reading or casting the named token is rethrown as an ArgumentException
		/// that carries the whole token's text; the inner exception is dropped.
		/// </summary>
		protected JArray GetArray(JToken json, string name)
		{
			try
			{
				return (JArray)json[name];
			}
			catch
			{
				throw new ArgumentException($"Invalid or missing parametar '{name}' in: {json.ToString()}");
			}
		}

		protected string GetString(JToken json, string name)
		{
			try
			{
				return (string)json[name];
			}
			catch
			{
				throw new ArgumentException($"Invalid or missing parametar '{name}' in: {json.ToString()}");
			}
		}

		protected bool GetBool(JToken json, string name)
		{
			try
			{
				return (bool)json[name];
			}
			catch
			{
				throw new ArgumentException($"Invalid or missing parametar '{name}' in: {json.ToString()}");
			}
		}


		/// <summary>
		/// Each field must also be an ISettableField. A property absent from the JSON is set to the
		/// field's default rather than left unchanged. The first failure stops the loop with an
		/// ArgumentException, so properties handled before it stay set on the target.
		/// </summary>
		protected void ImportProperties(JToken json, object target, List<DisplayableField> propertiesToImport)
		{
			foreach (var importableProp in propertiesToImport)
			{
				try
				{
					var setMethod = (ISettableField)importableProp;
					var token = json[importableProp.PropertyName];

					object value = token != null ?
						token.ToObject(importableProp.GetFieldType()) :
						importableProp.DefaultValue;

					setMethod.SetValue(target, value);
				}
				catch
				{
					throw new ArgumentException($"Invalid or missing parametar '{importableProp.PropertyName}' in: {json.ToString()}");
				}
			}
		}

		public virtual void ParseHeaders(JObject json)
		{
		}

		/// <summary>
		/// Picks the importer from the MessagingSystem header and the target machine, then passes
		/// it the exported machine name before letting it read any further headers of its own.
		/// </summary>
		public static BaseSchemaImporter GetSpecificImporter(JObject json, MachineItem targetMachine)
		{
			var messagingSystem = EnumUtil.Parse<MessageProxyLib.MQ.MessagingSystemType>(json["MessagingSystem"]);
			var importer = SchemaFactoriesRepository.Instance.GetSpecificImporter(messagingSystem, targetMachine);
			importer.SetMachineName((string)json["MachineName"]);
			importer.ParseHeaders(json);

			return importer;
		}

	}

	/// <summary>
	/// One node of the comparison tree. A null ImportedItem means the item exists only on the
	/// current machine, and a null CurrentItem means it exists only in the import. On a pair, a
	/// null change means the two were found equal.
	/// </summary>
	public class ComparedTreeItem
	{
		public TreeItem ImportedItem;
		public TreeItem CurrentItem;
		SchemaChange change;

		public List<ComparedTreeItem> ChildItems { get; set; }

		public ComparedTreeItem(TreeItem importedItem, TreeItem currentItem, SchemaChange change = null)
		{
			ImportedItem = importedItem;
			CurrentItem = currentItem;
			this.change = change;
		}

		public bool IsNew
		{
			get
			{
				return CurrentItem == null;
			}
		}

		public bool IsLeftOnly
		{
			get
			{
				return ImportedItem != null && CurrentItem == null;
			}
		}

		public bool IsRightOnly
		{
			get
			{
				return ImportedItem == null;
			}
		}

		public bool IsSame
		{
			get
			{
				return ImportedItem != null && CurrentItem != null && change == null;
			}
		}

		public bool IsModified
		{
			get
			{
				return ImportedItem != null && CurrentItem != null && change != null;
			}
		}

		public bool IsConflict
		{
			get
			{
				return IsModified && change.ForbiddenChanges.Count > 0;
			}
		}

		public string Conflict
		{
			get
			{
				if (IsConflict)
				{
					// Each forbidden difference becomes one line of name, imported value and
					// current value. Imported 10 against current 20 for a field shown as Size
					// reads "Conflict: Size: 10 => 20".
					return "Conflict: " + String.Join("\n", change.ForbiddenChanges.Select(p => p.Property.DisplayName + ": " + p.ImportedValue + " => " + p.CurrentValue));
				}

				return null;
			}
		}

		public void Add(ComparedTreeItem resultItem)
		{
			if (ChildItems == null)
				ChildItems = new List<ComparedTreeItem>();

			ChildItems.Add(resultItem);
		}

		public string ImportedName
		{
			get
			{
				return ImportedItem?.TreeLabel;
			}
			// Renaming applies only to imported queues. The label, queue name and display name all
			// take the new value, the queue's own importer is told of the rename, and the parent's
			// children are sorted again so the new label falls into place. Other items ignore the
			// assignment.
			set
			{
				if (ImportedItem != null && ImportedItem.IsQueue)
				{
					ImportedItem.TreeLabel = value;
					var queue = ImportedItem.Queue;
					queue.QueueName = queue.DisplayName = value;

					var importer = SchemaFactoriesRepository.Instance.GetSpecificImporter(queue.MessagingSystemType, queue.Machine);

					importer.RenameQueue(queue, value);
					ImportedItem.Parent.SortChildren();
				}
			}
		}

		public string CurrentName
		{
			get
			{
				return CurrentItem?.TreeLabel;
			}
		}



		public ToolbarIconTypes CompareIcon
		{
			get
			{
				// Import-only items show a right arrow, current-only items a left arrow, pairs
				// with differences a not-equal sign, and matching pairs an equal sign.
				if (this.IsNew)
					return ToolbarIconTypes.ArrowGreenRight;

				if (ImportedItem == null)
					return ToolbarIconTypes.ArrowBlueLeft;

				if (change != null)
					return ToolbarIconTypes.NotEqual;

				return ToolbarIconTypes.Equal;
			}
			set
			{

			}
		}


		/// <summary>
		/// The differences are fetched from the importer again rather than taken from the stored
		/// change. Without any difference text, the tooltip is just the item's name, preferring the
		/// imported one.
		/// </summary>
		public string GetToolTip(BaseSchemaImporter schemaImporter)
		{
			string toolTip = ImportedName ?? CurrentName;

			var changes = schemaImporter.GetDifferences(ImportedItem, CurrentItem);
			if (changes != null)
			{
				var change = changes.GetToolTip();
				if (change != null)
				{
					toolTip = IsNew ? "New\n----------\n" + change : "Change\n----------\n" + change;
				}
			}

			return toolTip;
		}


		/// <summary>
		/// Looks only at the given items, not at their descendants.
		/// </summary>
		public static List<SchemaChange> GetChanges(List<ComparedTreeItem> selectedItems)
		{
			var changes = new List<SchemaChange>();

			foreach (var childItem in selectedItems)
			{
				AddChangeIfApplicable(changes, childItem);
			}

			return changes;
		}

		/// <summary>
		/// Walks all descendants depth first, each parent before its children, and leaves this node
		/// itself out. A new item's change therefore comes before the changes of items beneath it.
		/// </summary>
		public List<SchemaChange> GetChanges()
		{
			var changes = new List<SchemaChange>();

			AddChanges(changes, this.ChildItems);

			return changes;
		}

		private void AddChanges(List<SchemaChange> changes, List<ComparedTreeItem> childItems)
		{
			if (childItems != null)
				foreach (var childItem in childItems)
				{
					AddChangeIfApplicable(changes, childItem);

					AddChanges(changes, childItem.ChildItems);
				}
		}

		public bool IsApplicableChange
		{
			get
			{
				// Grouping nodes, the all-policies node, config nodes and machine nodes never
				// produce a change, even when they are new or modified.
				return (IsNew || IsModified) &&
					!ImportedItem.IsQueueGroup &&
					!ImportedItem.IsSpecificPolicyGroup &&
					(ImportedItem.ItemType != TreeItemType.RMQAllPolices) &&
					(ImportedItem.ItemType != TreeItemType.Config) &&
					(ImportedItem.ItemType != TreeItemType.Machine);
			}
		}

		public bool CanItemBeChecked
		{
			get
			{
				return IsNew || IsModified || HasChildren;
			}
		}

		public bool HasChildren
		{
			get
			{
				return this.ChildItems != null && this.ChildItems.Count > 0;
			}
		}

		/// <summary>
		/// A new item yields a Create change for the imported item; a modified one contributes the
		/// change found during comparison.
		/// </summary>
		private static void AddChangeIfApplicable(List<SchemaChange> changes, ComparedTreeItem childItem)
		{
			if (childItem.IsApplicableChange)
			{
				if (childItem.IsNew)
				{
					changes.Add(SchemaChange.NewItem(childItem.ImportedItem));
				}
				else if (childItem.change != null)
				{
					changes.Add(childItem.change);
				}
			}
		}
	}

	/// <summary>
	/// Describes one item to create or modify. Its property differences are split into those that
	/// may be applied and those that may not.
	/// </summary>
	public class SchemaChange
	{
		public TreeItem Item;

		public SchemaChangeType ChangeType { get; set; }

		public static SchemaChange NewItem(TreeItem item)
		{
			return new SchemaChange { ChangeType = SchemaChangeType.Create, Item = item };
		}

		public static SchemaChange ModifiedItem(TreeItem item)
		{
			return new SchemaChange { ChangeType = SchemaChangeType.Modify, Item = item };
		}

		public List<ModifiedSchemaProperty> AllowedChanges = new List<ModifiedSchemaProperty>();
		public List<ModifiedSchemaProperty> ForbiddenChanges = new List<ModifiedSchemaProperty>();
		public bool Failed;

		/// <summary>
		/// Returns null when there are no differences. Otherwise it gives one line per property,
		/// allowed ones first, for example "Size: 20(Prev: 10)" when a current value exists.
		/// </summary>
		public string GetToolTip()
		{
			var allDiffs = new List<ModifiedSchemaProperty>(AllowedChanges);
			allDiffs.AddRange(ForbiddenChanges);

			if (allDiffs.Count > 0)
				return GetFullChangeText("\n", allDiffs);

			return null;
		}

		public bool IsConflict
		{
			get
			{
				return ForbiddenChanges.Count > 0;
			}
		}

		/// <summary>
		/// These texts show only the imported values, joined by a comma and a space.
		/// </summary>
		public string AllowedChangesText
		{
			get
			{
				return GetNewPropsText(", ", AllowedChanges);
			}
		}

		public string AllChangesText
		{
			get
			{
				var allDiffs = new List<ModifiedSchemaProperty>(AllowedChanges);
				allDiffs.AddRange(ForbiddenChanges);
				return GetNewPropsText(", ", allDiffs);
			}
		}

		private string GetFullChangeText(string separator, IEnumerable<ModifiedSchemaProperty> changes)
		{
			return String.Join(separator, changes.Select(dif => dif.Property.DisplayName + ": " + dif.ImportedValue + (dif.CurrentValue != null ? "(Prev: " + dif.CurrentValue + ")" : "")));
		}

		private string GetNewPropsText(string separator, IEnumerable<ModifiedSchemaProperty> changes)
		{
			return String.Join(separator, changes.Select(dif => dif.Property.DisplayName + ": " + dif.ImportedValue));
		}
	}

	public class ModifiedSchemaProperty
	{
		public DisplayableField Property;
		/// <summary>
		/// CompareFields fills both values with formatted strings rather than raw property values.
		/// </summary>
		public string ImportedValue;
		public string CurrentValue;

		public ModifiedSchemaProperty(DisplayableField property, string importedValue, string currentValue)
		{
			Property = property;
			ImportedValue = importedValue;
			CurrentValue = currentValue;
		}
	}

}
