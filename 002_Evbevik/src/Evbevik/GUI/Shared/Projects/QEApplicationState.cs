/*
 * Keeps one shared application state that owns the project group and the GUI tree built from it.
 * InitWithSampleConnection seeds the group with a single localhost broker entry and builds the
 * tree. GetTreeItem, GetMachine and LoadMachine look up nodes in that tree by full path, so the
 * tree must be built before they are called. LoadMachine fills in a machine's loaded data and
 * rebuilds the whole tree, which replaces that machine's placeholder node with its queues tree.
 */
namespace Evbevik.GUI.Shared.Projects
{
    using System;

    using Evbevik.Common;
    using Evbevik.Common.Projects;
    using Evbevik.Common.Utils;
    using Evbevik.RabbitMQ.Projects;
    using Evbevik.RabbitMQ.Services;

    using MQExplorer.Utils;

    public class QEApplicationState
    {
        private static QEApplicationState instance = new QEApplicationState();

        public ProjectGroup Project;

        private TreeItem projectTree = null;

        public static QEApplicationState Instance => instance;

        /// <summary>
        /// Does nothing once a project exists, so repeated calls keep the first group and set
        /// UseHttpClient only once.
        /// </summary>
        public void InitWithSampleConnection()
        {
            if (this.Project == null)
            {
                this.Project = new ProjectGroup()
                {
                    GroupName = "Servers"
                };

                var machine = new RMQMachineItem()
                {
                    Id = new Guid("ddf0834c-d611-4203-9933-5795e1115912"),
                    MachineName = "localhost",
                    Username = "test",
                    Password = "test",
                    UseTls = false,
                };

                this.Project.AddItem(machine);
                this.CreateProjectTree();
                RMQMachineItem.UseHttpClient = true;
            }
        }

        public TreeItem GetProjectTree() => this.projectTree;

        private void CreateProjectTree()
        {
            this.projectTree = this.CreateTreeItem(this.Project);
        }

        /// <summary>
        /// Recurses through groups. An unloaded machine gets a single null child and
        /// AreChildrenLoaded set to false, so it can be shown as expandable before its data is
        /// fetched. A loaded machine is replaced by the tree the broker service builds. Any other
        /// item type yields null.
        /// </summary>
        private TreeItem CreateTreeItem(ProjectItem item)
        {
            TreeItem result = null;
            if (item is ProjectGroup projectGroup)
            {
                result = TreeItem.CreateForProjectGroup(projectGroup);
                foreach (var subItem in projectGroup.Items)
                {
                    result.Add(this.CreateTreeItem(subItem));
                }
            }
            else if (item is MachineItem machine)
            {
                if (machine.LoadedMachine == null)
                {
                    result = TreeItem.CreateForMachine(machine);
                    result.AreChildrenLoaded = false;
                    result.Add(TreeItem.CreateNull());
                }
                else
                {
                    var rmq = new RMQBrokerService(machine as RMQMachineItem, true, (IQueueRefreshRepository)null, default(RMQCountMode));
                    result = rmq.GetQueuesTree(true);
                }
            }

            return result;
        }

        public TreeItem GetTreeItem(string fullPath) => this.projectTree.FindChildWithFullPath(fullPath);

        public MachineItem GetMachine(string fullPath) => this.GetTreeItem(fullPath).Machine;

        /// <summary>
        /// The tree is rebuilt at the end, so TreeItem references taken before this call are not
        /// part of the new tree.
        /// </summary>
        public void LoadMachine(string fullPath)
        {
            var machine = this.GetMachine(fullPath);
            var rmq = new RMQBrokerService(machine as RMQMachineItem, true, (IQueueRefreshRepository)null, default(RMQCountMode));
            machine.LoadedMachine = rmq.LoadMachine(new ForegroundWorker(), false, (QueueDataInfo)null);
            this.CreateProjectTree();
        }
    }
}
