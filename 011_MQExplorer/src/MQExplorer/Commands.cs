/*
 * Runs one command-line command against the machines of a project and writes its results to the
 * given writer. Execute first refuses commands that read-only mode or the edition forbids, then
 * dispatches on the lower-cased first argument. A queue is found by reloading the machine's tree
 * and matching either a slash-joined tree path or the queue's own Path. Message commands browse
 * through the system's list service wrapped in the queue view's compression adapter. Name=value
 * arguments become case-insensitive dictionaries that SetMembers applies by reflection, converting
 * each text with ConvertText.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Evbevik.Common;
using Evbevik.Common.Projects;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.CustomFields;
using Evbevik.GUI.Shared.MessageViews;
using Evbevik.GUI.Shared.MessageViews.Compression;
using Evbevik.GUI.Shared.Schema;
using Evbevik.GUI.Shared.Settings;
using Evbevik.GUI.Shared.Utils;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Services;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Schema;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;

namespace MQExplorer
{
	/// <summary>
	/// The commands of the program. A queue is named by its path in the tree as `tree` prints it.
	/// </summary>
	public class Commands
	{
		/// <summary>
		/// Commands that change the broker or saved state; compare-schema is absent, so it still
		/// runs in read-only mode while import-schema does not.
		/// </summary>
		private static readonly string[] ChangingCommands = { "send", "delete", "purge", "move", "create", "delete-queue", "delete-binding", "set", "import-schema" };
		private static readonly string[] SchemaCommands = { "export-schema", "compare-schema", "import-schema" };

		private readonly ProjectGroup project;
		private readonly TextWriter output;
		private readonly bool readOnly;
		/// <summary>
		/// One ForegroundWorker serves every broker call made by this instance.
		/// </summary>
		private readonly IWorker worker = new ForegroundWorker();

		public Commands(ProjectGroup project, TextWriter output, bool readOnly)
		{
			this.project = project;
			this.output = output;
			this.readOnly = readOnly;
		}

		/// <summary>
		/// Returns Program.Success when the command finishes; every failure reaches the caller as
		/// an exception, not as a return code.
		/// </summary>
		public int Execute(List<string> args)
		{
			if (args.Count == 0)
				throw new ArgumentException("Usage: MQExplorer.exe [-ReadOnly] [-Project=<file>] <command> [arguments]");
			// Matching ignores case, but the unknown-command message quotes the argument as typed.
			string command = args[0].ToLowerInvariant();
			if (readOnly && ChangingCommands.Contains(command))
				throw new InvalidOperationException("Read-only mode: '" + command + "' would change the broker.");
			// Checked after read-only mode, so import-schema in read-only mode reports read-only
			// mode first.
			if (SchemaCommands.Contains(command) && !FeaturesManager.Instance.SchemaOperations)
				throw new InvalidOperationException("Schema operations need the Professional edition.");

			switch (command)
			{
				case "machines":
					foreach (var machine in project.GetAllMachines())
						output.WriteLine(machine.UserFriendlyName + "\t" + machine.MessagingSystemType + "\t" + machine.GetConnectionDescription());
					break;
				case "add-machine":
					AddMachine(Arg(args, 1, "system"), Arg(args, 2, "name"), Properties(args, 3));
					break;
				case "remove-machine":
					RemoveMachine(FindMachine(Arg(args, 1, "machine")));
					break;
				case "tree":
					PrintTree(LoadTree(FindMachine(Arg(args, 1, "machine"))), 0, "");
					break;
				case "properties":
					PrintProperties(Arg(args, 1, "machine"), Arg(args, 2, "queue"));
					break;
				case "view":
					View(FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue")), Properties(args, 3));
					break;
				case "messages":
					var listed = FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue"));
					// An optional fourth argument caps the listing; a non-number makes int.Parse
					// throw, and without one the count comes from the user settings of that
					// messaging system.
					int max = args.Count > 3 ? int.Parse(args[3]) : UserSettings.Settings.GetSystemSpecificSettings(listed.MessagingSystemType).NumberOfDisplayedMessages;
					PrintMessages(listed, max);
					break;
				case "send":
					Send(FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue")), Arg(args, 3, "file"), Properties(args, 4));
					break;
				case "delete":
					var queue = FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue"));
					// What the queue's flags say, before its messages are looked for (a topic's browse is empty).
					if (!queue.CanDeleteMessages)
						throw new NotSupportedException("Deleting messages is not supported for " + Arg(args, 2, "queue") + ".");
					// Every argument from the fourth on is a message id; FindMessages throws
					// before anything is deleted if one is missing.
					Program.Services.GetQueueService(queue).DeleteMessagesAsync(FindMessages(queue, args.Skip(3)), worker).Wait();
					break;
				case "purge":
					Program.Services.GetQueueService(FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue"))).PurgeAsync(worker).Wait();
					break;
				case "move":
					Move(FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue")), Arg(args, 3, "action"), args.Skip(4));
					break;
				case "create":
					// The kind is lower-cased here, so it matches whatever case the user typed.
					Program.Services.Create(FindMachine(Arg(args, 1, "machine")), Arg(args, 2, "kind").ToLowerInvariant(), Arg(args, 3, "name"), Properties(args, 4));
					break;
				case "delete-queue":
					var machineItem = FindMachine(Arg(args, 1, "machine"));
					var deleted = FindQueue(machineItem, Arg(args, 2, "queue"));
					// Only what the item says can be deleted (no subqueue: its path may be its queue's).
					if (!deleted.CanDeleteQueue)
						throw new InvalidOperationException(Arg(args, 2, "queue") + " cannot be deleted.");
					// Waits for the deletion, so the command ends only after the broker service
					// has finished.
					Program.Services.GetBrokerService(machineItem).DeleteQueueAsync(deleted).Wait();
					break;
				case "delete-binding":
					Program.Services.DeleteBinding(FindMachine(Arg(args, 1, "machine")), Arg(args, 2, "exchange"), Properties(args, 3));
					break;
				case "set":
					Program.Services.SetQueue(FindQueue(Arg(args, 1, "machine"), Arg(args, 2, "queue")), Properties(args, 3));
					break;
				case "msmq-agent":
					// Serves this machine's MSMQ to remote programs until the input closes.
					using (var server = new Evbevik.MSMQ.WcfServer())
					{
						server.Start();
						// Flushed so the address reaches the reader before the command blocks on
						// its input.
						output.WriteLine("Serving " + Evbevik.MSMQ.WcfServer.GetQueueingServiceAddress(Environment.MachineName) + " until the input closes.");
						output.Flush();
						// Blocks until standard input ends; leaving the using block then disposes
						// the server.
						Console.In.ReadToEnd();
					}
					break;
				case "export-schema":
					ExportSchema(FindMachine(Arg(args, 1, "machine")), Arg(args, 2, "file"), args.Skip(3).ToList());
					break;
				case "compare-schema":
				case "import-schema":
					// [target] [Exclude=false]: Exclude=false takes in what the importer can exclude too.
					var exclude = args.Skip(3).FirstOrDefault(a => a.StartsWith("Exclude=", StringComparison.OrdinalIgnoreCase));
					// The target is the first argument after the file that is not the Exclude=
					// one, or null (the whole machine) if there is none. For example
					// "import-schema m f.json vhost1 Exclude=false" targets vhost1 and includes
					// excludable items; text other than true or false makes bool.Parse throw.
					CompareSchema(FindMachine(Arg(args, 1, "machine")), Arg(args, 2, "file"), command == "import-schema", args.Skip(3).FirstOrDefault(a => a != exclude),
						exclude == null || bool.Parse(exclude.Substring("Exclude=".Length)));
					break;
				default:
					throw new ArgumentException("Unknown command: " + args[0]);
			}
			return Program.Success;
		}

		/// <summary>
		/// An index beyond the list throws with the argument's name, so every command reports its
		/// missing argument the same way.
		/// </summary>
		private static string Arg(List<string> args, int index, string name)
		{
			if (args.Count <= index)
				throw new ArgumentException("Missing argument: " + name);
			return args[index];
		}

		/// <summary>
		/// The Name=value arguments from the index on.
		/// </summary>
		private static Dictionary<string, string> Properties(List<string> args, int from)
		{
			// Names ignore case, so "Column" and "column" merge into one entry, and View can look
			// up "column" whatever case the user typed.
			var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var arg in args.Skip(from))
			{
				// Rejects text without '=' and text starting with '=' (an empty name); only the
				// first '=' splits, so "Filter=a=b" gives name Filter and value "a=b".
				int separator = arg.IndexOf('=');
				if (separator <= 0)
					throw new ArgumentException("Expected Name=value: " + arg);
				string name = arg.Substring(0, separator);
				// Repeated names (Column=...) keep every value, one per line.
				result[name] = result.TryGetValue(name, out var previous) ? previous + "\n" + arg.Substring(separator + 1) : arg.Substring(separator + 1);
			}
			return result;
		}

		/// <summary>
		/// Sets the public properties or fields of the target from their text.
		/// </summary>
		public static void SetMembers(object target, Dictionary<string, string> values)
		{
			// Each pair is handled alone, so a failing pair throws after the earlier pairs have
			// already been set on the target.
			foreach (var pair in values)
			{
				const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
				int dot = pair.Key.IndexOf('.');
				// Only a name whose part before the first dot is a readable property holding an
				// IDictionary takes this branch; any other dotted name falls through to the plain
				// lookup below and throws there.
				if (dot > 0 && target.GetType().GetProperty(pair.Key.Substring(0, dot), flags)?.GetValue(target) is System.Collections.IDictionary dictionary)
				{
					// Name.Key=value sets one entry of a dictionary, e.g. Properties.source=test;
					// an entry of type object takes the text's UTF-8 bytes, as received headers are,
					// except on a Service Bus message, whose user properties are typed (a string here).
					var valueType = dictionary.GetType().GetGenericArguments().LastOrDefault() ?? typeof(object);
					// A non-generic dictionary has no generic arguments, so it counts as object
					// too.
					if (valueType == typeof(object))
						valueType = (target as IMessage)?.MessagingSystemType == MessagingSystemType.AzureSB ? typeof(string) : typeof(byte[]);
					// The key is everything after the first dot, so "Properties.a.b" sets key
					// "a.b", replacing any entry already there.
					dictionary[pair.Key.Substring(dot + 1)] = ConvertText(pair.Value, valueType);
					continue;
				}
				// A property wins over a field of the same name, and IgnoreCase lets "priority"
				// find a member named Priority.
				var property = target.GetType().GetProperty(pair.Key, flags);
				var field = property == null ? target.GetType().GetField(pair.Key, flags) : null;
				Type type = property?.PropertyType ?? field?.FieldType;
				// A read-only property is refused just like an unknown name.
				if (type == null || (property != null && !property.CanWrite))
					throw new ArgumentException(target.GetType().Name + " has no settable " + pair.Key);
				object value = ConvertText(pair.Value, type);
				if (property != null)
					property.SetValue(target, value);
				else
					field.SetValue(target, value);
			}
		}

		/// <summary>
		/// Tries nullable, enum, byte array and other arrays in that order, then the type's
		/// TypeDescriptor converter with invariant culture, so "1.5" parses the same on every
		/// locale.
		/// </summary>
		private static object ConvertText(string text, Type type)
		{
			var underlying = Nullable.GetUnderlyingType(type);
			// Empty text gives null for a nullable type, which clears that member.
			if (underlying != null)
				return string.IsNullOrEmpty(text) ? null : ConvertText(text, underlying);
			if (type.IsEnum)
				return Enum.Parse(type, text, true);
			if (type == typeof(byte[]))
				return System.Text.Encoding.UTF8.GetBytes(text);
			if (type.IsArray)
			{
				// A list such as Brokers=host1,host2: comma-separated items.
				var items = text.Split(',');
				var array = Array.CreateInstance(type.GetElementType(), items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(ConvertText(items[i], type.GetElementType()), i);
				return array;
			}
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}

		private void AddMachine(string system, string name, Dictionary<string, string> properties)
		{
			// The error lists every known system key, so a typo shows the valid choices.
			if (!MachineTypes.BySystem.TryGetValue(system, out var type))
				throw new ArgumentException("Unknown messaging system: " + system + ". Known: " + string.Join(", ", MachineTypes.BySystem.Keys));
			// The machine gets a new Id and the given name before the properties are applied, so a
			// Name=value pair can still override either.
			var machine = (MachineItem)Activator.CreateInstance(type);
			machine.Id = Guid.NewGuid();
			machine.MachineName = name;
			SetMembers(machine, properties);
			// Checked after SetMembers, so the name compared is the one the machine has with all
			// given properties applied.
			if (project.GetAllMachines().Any(m => string.Equals(m.UserFriendlyName, machine.UserFriendlyName, StringComparison.OrdinalIgnoreCase)))
				throw new ArgumentException("The project has " + machine.UserFriendlyName + " already.");
			// A Service Bus machine takes its tier from the namespace unless the user names one.
			if (machine is Evbevik.ASB.ASBMachineItem asbMachine && !properties.ContainsKey("SelectedTier"))
				asbMachine.SelectedTier = new Evbevik.ASB.Services.ASB2ConnectionService().GetASBTierASync(asbMachine).Result;
			// New machines go into the project's top-level group.
			project.AddItem(machine);
			output.WriteLine("Added " + machine.UserFriendlyName);
		}

		private void RemoveMachine(MachineItem machine)
		{
			RemoveFrom(project, machine);
			output.WriteLine("Removed " + machine.UserFriendlyName);
		}

		private static bool RemoveFrom(ProjectGroup group, ProjectItem item)
		{
			// Searches nested groups depth-first and stops at the first group that held the item;
			// it returns false when no group held it.
			return group.Items.Remove(item) || group.Items.OfType<ProjectGroup>().Any(g => RemoveFrom(g, item));
		}

		private MachineItem FindMachine(string name)
		{
			var machines = project.GetAllMachines().ToList();
			var named = machines.Where(m => string.Equals(m.MachineName, name, StringComparison.OrdinalIgnoreCase)).ToList();
			// An exact friendly name wins over a bare machine name.
			var found = machines.FirstOrDefault(m => string.Equals(m.UserFriendlyName, name, StringComparison.OrdinalIgnoreCase));
			// A bare name that fits machines of two systems picks none: the full name picks one.
			if (found == null && named.Count > 1)
				throw new ArgumentException(name + " is ambiguous: name one of " + string.Join(", ", named.Select(m => m.UserFriendlyName)));
			// Falls back to the only machine with that bare name, and throws when nothing matches.
			return found ?? named.FirstOrDefault() ?? throw new ArgumentException("No machine named " + name);
		}

		private TreeItem LoadTree(MachineItem machine)
		{
			var broker = Program.Services.GetBrokerService(machine);
			// Each call reloads the machine from the broker, so every lookup sees the current
			// state, and it stores the result on the machine before the tree is built.
			machine.LoadedMachine = broker.LoadMachine(worker, false, null);
			return broker.GetQueuesTree(true);
		}

		/// <summary>
		/// The path of a node below the machine: the tree paths of its ancestors joined by "/".
		/// </summary>
		private static string PathOf(TreeItem item, string parentPath)
		{
			// The tree path wins over the label; for example a child "orders" under "vhost1" gets
			// the path "vhost1/orders".
			string segment = item.TreePath ?? item.TreeLabel;
			return parentPath.Length == 0 ? segment : parentPath + "/" + segment;
		}

		private void PrintTree(TreeItem item, int depth, string path)
		{
			foreach (var child in item.GetChildItems())
			{
				string childPath = PathOf(child, path);
				// Indents two spaces per level and prints the path in brackets, the form that
				// FindQueue and the other commands accept.
				output.WriteLine(new string(' ', depth * 2) + child.TreeNodeText + "\t[" + childPath + "]");
				PrintTree(child, depth + 1, childPath);
			}
		}

		/// <summary>
		/// Yields lazily in pre-order, a parent before its children, so FirstOrDefault on a
		/// repeated path picks the one met first.
		/// </summary>
		private static IEnumerable<KeyValuePair<string, TreeItem>> AllItems(TreeItem item, string path)
		{
			foreach (var child in item.GetChildItems())
			{
				string childPath = PathOf(child, path);
				yield return new KeyValuePair<string, TreeItem>(childPath, child);
				foreach (var inner in AllItems(child, childPath))
					yield return inner;
			}
		}

		private QueueDataInfo FindQueue(string machineName, string path)
		{
			return FindQueue(FindMachine(machineName), path);
		}

		private QueueDataInfo FindQueue(MachineItem machine, string path)
		{
			// Loads the tree again on every call, so each queue lookup costs a machine reload.
			return FindQueue(machine, AllItems(LoadTree(machine), "").ToList(), path);
		}

		private static QueueDataInfo FindQueue(MachineItem machine, List<KeyValuePair<string, TreeItem>> allItems, string path)
		{
			// Only items with a queue count; an exact tree path is tried first, then the queue's
			// own Path, so both forms work.
			var items = allItems.Where(i => i.Value.Queue != null).ToList();
			var found = items.FirstOrDefault(i => i.Key == path).Value
			            ?? items.FirstOrDefault(i => i.Value.Queue.Path == path).Value
			            ?? throw new ArgumentException("No queue " + path + " on " + machine.UserFriendlyName);
			return found.Queue;
		}

		private void PrintProperties(string machineName, string path)
		{
			var machine = FindMachine(machineName);
			// A tree item that is no queue (a subscriber, a group of policies or shovels) shows the columns of what its Tag holds.
			var items = AllItems(LoadTree(machine), "").ToList();
			// Only a non-queue item at that exact path can be shown through its Tag; when its
			// Tag's type has no field factory, the queue lookup below runs and throws if no queue
			// matches.
			var item = items.FirstOrDefault(i => i.Key == path && i.Value.Queue == null).Value;
			if (item?.Tag != null && DisplayFieldRepository.ItemFieldFactories.TryGetValue(item.Tag.GetType(), out var itemFields))
			{
				foreach (var tagItem in DisplayFieldRepository.ItemsOf(item.Tag))
					foreach (var field in itemFields())
						output.WriteLine(field.DisplayName + ": " + field.GetFormattedValue(field.GetValue(tagItem)));
				return;
			}
			var queue = FindQueue(machine, items, path);
			// The field set follows the queue type, and every available field is loaded, not just
			// the selected ones.
			var fieldSet = UserSettings.Settings.QueueFieldsRepository.GetFieldSet(queue.QueueType);
			var loaded = Program.Services.GetBrokerService(machine)
				.LoadMultiQueuePropertiesAsync(new[] { queue }, fieldSet.AllAvailableFields.ToList(), worker).Result;
			// A null or empty load result prints the fields of the queue as found in the tree.
			var withProperties = loaded != null && loaded.Length > 0 ? loaded[0] : queue;
			foreach (var field in fieldSet.AllAvailableFields)
				output.WriteLine(field.DisplayName + ": " + field.GetFormattedValue(field.GetValue(withProperties)));
			PrintBindings(machine, queue);
		}

		/// <summary>
		/// The bindings of a RabbitMQ queue or exchange, read live as its binding list loads them.
		/// </summary>
		private void PrintBindings(MachineItem machine, QueueDataInfo queue)
		{
			if (!(queue is RMQBaseQueueDataInfo rmqObject))
				return;
			// An exchange lists the bindings where it is the source; a queue lists those where it
			// is the destination.
			var request = new BindingListRequest(rmqObject, rmqObject is RMQExchangeDataInfo ? BindingListWhichFieldIsFixed.Source : BindingListWhichFieldIsFixed.Destination);
			var fields = new[] { RMQBindingFieldFactory.Source, RMQBindingFieldFactory.Destination, RMQBindingFieldFactory.DestinationType, RMQBindingFieldFactory.RoutingKey, RMQBindingFieldFactory.Arguments };
			// The cast holds because only RabbitMQ objects get past the check above, and they come
			// from a RabbitMQ machine.
			foreach (var binding in request.LoadBindings((RMQBrokerService)Program.Services.GetBrokerService(machine)))
				output.WriteLine("Binding: " + string.Join(", ", fields.Select(field => field.DisplayName + ": " + field.GetFormattedValue(field.GetValue(binding)))));
		}

		/// <summary>
		/// The whole machine, or the tree items named by their paths, as SchemaExporter does.
		/// </summary>
		private void ExportSchema(MachineItem machine, string file, List<string> paths)
		{
			var tree = LoadTree(machine);
			var items = AllItems(tree, "").ToList();
			// No paths exports from the tree root; every path must match an item, so an unknown
			// path throws before anything is written.
			var selected = paths.Count == 0 ? new List<TreeItem> { tree } : paths.Select(p => items.FirstOrDefault(i => i.Key == p).Value
				?? throw new ArgumentException("No item " + p + " on " + machine.UserFriendlyName)).ToList();
			var exporter = SchemaFactoriesRepository.Instance.GetSpecificExporter(machine);
			var json = new JObject();
			// Only the first selected item's type decides: a machine item exports the whole
			// machine with a Machine header, anything else exports the selection and puts the
			// schema type that export returns in the header.
			if (selected[0].ItemType == TreeItemType.Machine)
			{
				exporter.SetHeader(json, machine, SchemaType.Machine);
				exporter.ExportMachineToJsonAsync(json, worker).Wait();
			}
			else
				exporter.SetHeader(json, machine, exporter.ExportSelectedItemsToJsonAsync(json, selected, worker).Result);
			// File.WriteAllText replaces an existing file.
			File.WriteAllText(file, json.ToString());
			output.WriteLine("Exported " + json["SchemaType"] + " of " + machine.UserFriendlyName + " to " + file);
		}

		/// <summary>
		/// Prints what importing the schema file would create or change; with apply it does so.
		/// Items the importer can exclude (e.g. advisory topics) are left out unless exclude is false.
		/// The target is the item at the path of the schema tree (e.g. a RabbitMQ vhost), or the whole machine.
		/// </summary>
		private void CompareSchema(MachineItem machine, string file, bool apply, string path, bool exclude)
		{
			var imported = SchemaImporter.ImportSchema(File.ReadAllText(file), machine);
			var broker = Program.Services.GetBrokerService(machine);
			// The machine is reloaded before its compare tree is built, so the comparison uses the
			// broker's current state.
			machine.LoadedMachine = broker.LoadMachine(worker, false, null);
			var currentTree = broker.GetSchemaCompareTree();
			var target = path == null ? currentTree : AllItems(currentTree, "").FirstOrDefault(i => i.Key == path).Value
				?? throw new ArgumentException("No item " + path + " on " + machine.UserFriendlyName);
			// Compatibility is checked before the imported tree is built or anything is changed.
			if (!SchemaTypeManager.CanBeImported(imported.Machine.MessagingSystemType, imported.SchemaType, machine.MessagingSystemType, SchemaTypeManager.GetSchemaType(target)))
				throw new SchemaComparisonException("Cannot import a " + imported.SchemaType + " schema of " + imported.Machine.MessagingSystemType + " into " + (path ?? machine.UserFriendlyName));
			var importedTree = Program.Services.GetBrokerService(imported.Machine).GetSchemaCompareTree();
			var importer = SchemaFactoriesRepository.Instance.GetSpecificImporter(machine.MessagingSystemType, machine);
			// The importer fills in data the current tree lacks before the trees are compared.
			importer.LoadMissingDataAsync(broker, machine, currentTree, worker).Wait();
			var changes = new SchemaComparer(machine, importedTree, currentTree).CompareSchemas(target).GetChanges();
			// Counts printed changes, conflicts included, but not excluded items.
			int differences = 0;
			foreach (var change in changes)
			{
				string name = change.Item.Queue?.Path ?? change.Item.TreeLabel;
				if (exclude && importer.CanItemBeExcluded(change.Item))
				{
					output.WriteLine("Excluded (" + importer.TextThatCanBeExcluded() + "): " + name);
					continue;
				}
				differences++;
				output.WriteLine(change.ChangeType + ": " + name + (change.IsConflict ? " (conflict, not applied: " + change.AllChangesText + ")" : ""));
				// A conflict is printed but never applied, even with apply.
				if (change.IsConflict)
					continue;
				// With apply, a Create change creates the object and every other change type
				// updates it.
				if (apply && change.ChangeType == SchemaChangeType.Create)
					importer.CreateObjectAsync(machine, change.Item, worker).Wait();
				else if (apply)
					importer.UpdateObjectAsync(machine, change, worker).Wait();
			}
			if (differences == 0)
				output.WriteLine("No differences.");
		}

		private void View(QueueDataInfo queue, Dictionary<string, string> settings)
		{
			var repository = QueueViewsRepository.GetInstance(queue.MessagingSystemType);
			var view = repository.GetView(queue);
			// Without settings the view is only printed, followed by the columns that could still
			// be added.
			if (settings.Count > 0)
			{
				// A ':' in a column value marks a custom column, which needs its own feature flag
				// before the saved-views flag is checked.
				if (settings.TryGetValue("column", out var columns) && columns.Contains(':') && !FeaturesManager.Instance.CustomColumns)
					throw new InvalidOperationException("Custom columns need the Professional edition.");
				if (!FeaturesManager.Instance.QueueViews)
					throw new InvalidOperationException("Saved queue views need the Professional edition.");
				// A copy, so the columns added here stay out of the user's defaults and other views.
				view = view.Copy();
				// The copy is named after the queue path and assigned to that path below.
				view.Name = queue.Path;
				// Reset runs before any other setting, whatever the argument order, so
				// "reset=true" clears the columns first and the columns named in the same command
				// are then added to the reset set.
				if (settings.TryGetValue("reset", out var reset) && bool.Parse(reset))
					view.MessageFieldSet.ResetFields();
				foreach (var setting in settings)
				{
					switch (setting.Key.ToLowerInvariant())
					{
						case "compression":
							// Names match without case; an unknown name makes Enum.Parse throw
							// before anything is saved.
							view.BodyCompression = (CompressionType)Enum.Parse(typeof(CompressionType), setting.Value, true);
							break;
						case "encoding":
							view.BodyTextEncoding = (BodyTextEncoding)Enum.Parse(typeof(BodyTextEncoding), setting.Value, true);
							break;
						case "column":
							// A built-in column by its name, as view prints it, or a custom one.
							foreach (var column in setting.Value.Split('\n'))
								view.MessageFieldSet.SelectedFields.Add(column.Contains(':') ? CreateColumn(column) : FindColumn(view.MessageFieldSet.AllAvailableFields, column).ShallowClone());
							break;
						case "remove":
							foreach (var column in setting.Value.Split('\n'))
								view.MessageFieldSet.SelectedFields.Remove(FindColumn(view.MessageFieldSet.SelectedFields, column));
							break;
						case "reset":
							break;
						default:
							throw new ArgumentException("Unknown view setting: " + setting.Key);
					}
				}
				// The view is assigned to the queue path, and both the views and the assignments
				// are saved.
				repository.SetView(view, queue.Path);
				QueueViewsRepository.Save();
				QueueViewsRepository.SaveViewAssignements();
			}

			output.WriteLine("Compression: " + view.BodyCompression);
			output.WriteLine("Encoding: " + view.BodyTextEncoding);
			foreach (var field in view.MessageFieldSet.SelectedFields)
				output.WriteLine("Column: " + field.ColumnPickerName);
			if (settings.Count == 0)
				foreach (var field in view.MessageFieldSet.AllAvailableFields.Except(view.MessageFieldSet.SelectedFields))
					output.WriteLine("Can add: " + field.ColumnPickerName);
		}

		/// <summary>
		/// The column of that name, as view prints it; an unknown name is refused with the names there are.
		/// </summary>
		private static DisplayableField FindColumn(IEnumerable<DisplayableField> fields, string name)
		{
			// Names match without case, and the error lists the names the given fields have.
			return fields.FirstOrDefault(f => string.Equals(f.ColumnPickerName, name, StringComparison.OrdinalIgnoreCase))
				?? throw new ArgumentException("No column " + name + "; columns: " + string.Join(", ", fields.Select(f => f.ColumnPickerName)));
		}

		/// <summary>
		/// A custom column from "caption:kind:expression", kind json, xpath, regex or property.
		/// </summary>
		private static DisplayableField CreateColumn(string text)
		{
			// Splits into at most three parts so the expression may hold ':'; "T:regex:\d+:\d+"
			// gives caption T, kind regex and expression "\d+:\d+".
			var parts = text.Split(new[] { ':' }, 3);
			if (parts.Length < 3)
				throw new ArgumentException("Expected Column=<caption>:<json|xpath|regex|property>:<expression>");
			switch (parts[1].ToLowerInvariant())
			{
				case "json":
					// Every body column is typed as a string; the property kind takes no source
					// type.
					return new CustomJSONField(parts[2], parts[0], typeof(string), FieldSourceType.Body);
				case "xpath":
					return new CustomXPathField(parts[2], parts[0], typeof(string), FieldSourceType.Body);
				case "regex":
					return new CustomRegexField(parts[2], parts[0], typeof(string), FieldSourceType.Body);
				case "property":
					return new CustomPropertyField(parts[2], parts[0], typeof(string));
				default:
					throw new ArgumentException("Unknown column kind: " + parts[1]);
			}
		}

		private IMessageListService StartListing(QueueDataInfo queue, QueueViewSettings view)
		{
			// The view's compression adapter wraps the system's list service, and only the view's
			// selected fields are requested.
			var list = new CompressionMessageListAdapter(Program.Services.GetMessageListService(queue), view);
			list.StartFetchingMessages(queue, view.MessageFieldSet.SelectedFields, null);
			return list;
		}

		private void PrintMessages(QueueDataInfo queue, int max)
		{
			var view = QueueViewsRepository.GetViewForQueue(queue);
			var list = StartListing(queue, view);
			try
			{
				// Stops at max messages or at the first null, whichever comes first.
				for (int i = 0; i < max; i++)
				{
					var message = list.GetNextMessage();
					if (message == null)
						break;
					output.WriteLine("--- " + (i + 1));
					// A message not yet fully loaded is loaded and then decompressed with the
					// view's compression, so its body and fields are complete before printing.
					if (!message.AreAllFieldsLoaded)
					{
						Program.Services.GetQueueService(queue).LoadFullMessages(new MessageGroup { Messages = { message } }, worker);
						BodyCompressor.Decompress(message, view.BodyCompression);
					}
					foreach (var field in view.MessageFieldSet.SelectedFields)
						output.WriteLine(field.DisplayName + ": " + field.GetFormattedValue(field is OrderedNumberMessageField ? (uint)(i + 1) : field.GetValue(message)));
					output.WriteLine("Body: " + BodyTextDecoder.Decode(message, message.MessageBody, view.BodyTextEncoding, view.BodyViewSettings));
				}
			}
			finally
			{
				// Closed in finally, so the listing ends even if printing throws.
				list.Close();
			}
		}

		/// <summary>
		/// The listed messages whose id is one of the ids.
		/// </summary>
		private MessageGroup FindMessages(QueueDataInfo queue, IEnumerable<string> ids)
		{
			// Duplicate ids collapse, so "a a" asks for one message.
			var wanted = new HashSet<string>(ids);
			if (wanted.Count == 0)
				throw new ArgumentException("Missing argument: message id");
			var group = new MessageGroup();
			var list = StartListing(queue, QueueViewsRepository.GetViewForQueue(queue));
			try
			{
				IMessage message;
				// Stops as soon as every wanted id has been found, or the listing runs out.
				while (group.Count < wanted.Count && (message = list.GetNextMessage()) != null)
				{
					if (wanted.Contains(message.MessageId))
						group.Add(message);
				}
			}
			finally
			{
				list.Close();
			}
			// The error lists every id that was not found.
			if (group.Count < wanted.Count)
				throw new ArgumentException("Messages not found: " + string.Join(" ", wanted.Except(group.Messages.Select(m => m.MessageId))));
			return group;
		}

		private void Send(QueueDataInfo queue, string file, Dictionary<string, string> properties)
		{
			var message = Program.Services.CreateMessage(queue);
			// "-" reads the body from standard input instead of a file.
			message.MessageBody = file == "-" ? ReadAll(Console.OpenStandardInput()) : File.ReadAllBytes(file);
			// Applied after the body, so a MessageBody=text pair replaces the file's bytes with
			// the text's UTF-8 bytes.
			SetMembers(message, properties);
			var service = new CompressionQueueServiceAdapter(Program.Services.GetQueueService(queue), QueueViewsRepository.GetViewForQueue(queue));
			// The schedule time set on the message is used, and the call blocks until the service
			// returns the message id.
			string id = service.SendMessageAsync(message, new SendingParams { UseScheduleTimeFromMessage = true }).Result;
			output.WriteLine("Sent " + id);
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}

		private void Move(QueueDataInfo queue, string action, IEnumerable<string> ids)
		{
			// Messages are found first, so an unknown id fails before any action is taken.
			var messages = FindMessages(queue, ids);
			int separator = action.IndexOf('=');
			// The action is "name=argument" or a bare name; "A=b" gives name "a" and argument "b",
			// while "A" gives "a" and a null argument.
			string name = (separator < 0 ? action : action.Substring(0, separator)).ToLowerInvariant();
			string argument = separator < 0 ? null : action.Substring(separator + 1);
			var service = Program.Services.GetQueueService(queue);
			switch (name)
			{
				case "requeue":
					// A null result prints nothing.
					foreach (var destination in service.RequeueMessagesAsync(worker, messages, new SendingParams()).Result ?? new List<QueueDataInfo>())
						output.WriteLine("Moved to " + destination.Path);
					break;
				case "back":
					service.SendToBack(worker, messages);
					break;
				default:
					// Any other name, with its argument or null, goes to
					// Program.Services.MoveMessages.
					Program.Services.MoveMessages(queue, name, argument, messages, worker);
					break;
			}
		}
	}
}
