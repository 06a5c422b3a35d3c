/*
 * Keeps one store of queue views per messaging system: a list of named view settings and a map
 * from queue path to the view assigned to that path. All stores are created together on the first
 * GetInstance call, which fills them from two XML files, views first and then assignments resolved
 * by view name. Edits go through SetView, UpdateExistingObject or ReplaceAllViews, and Save writes
 * every store's views and then all assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.GUI.Shared.Settings
{
    public class QueueViewsRepository
    {
        private const string ViewSettingsFileName = "QueueViews.xml";
        private const string ViewAssignmentsFileName = "CurrentQueueViews.xml";

        /// <summary>
        /// Optional; when it is null, no default views are created on first load, but the flag is
        /// still set.
        /// </summary>
        public static IDefaultViewsFactory DefaultViewsFactory;

        private static Dictionary<MessagingSystemType, QueueViewsRepository> instances;

        private List<QueueViewSettings> views = new List<QueueViewSettings>();
        /// <summary>
        /// Keys are queue paths compared without regard to case; one view can be assigned to many
        /// paths.
        /// </summary>
        private Dictionary<string, QueueViewSettings> assignedViews = new Dictionary<string, QueueViewSettings>(StringComparer.InvariantCultureIgnoreCase);

        private QueueViewsRepository()
        {
        }

        public IEnumerable<QueueViewSettings> Views
        {
            get { return views; }
        }

        public static QueueViewSettings GetViewForQueue(QueueDataInfo queue)
        {
            return GetInstance(queue.MessagingSystemType).GetView(queue);
        }

        public static QueueViewsRepository GetInstance(MessagingSystemType messagingSystem)
        {
            if (instances == null)
            {
                // instances is assigned before Load runs, so a GetInstance call made during
                // loading, for example by the default views factory, gets the stores being filled
                // instead of starting a second load.
                instances = new Dictionary<MessagingSystemType, QueueViewsRepository>();
                foreach (MessagingSystemType messageSystem in MessagingSystemTypes.AvailableTypes)
                {
                    instances[messageSystem] = new QueueViewsRepository();
                }

                Load();
            }

            return instances[messagingSystem];
        }

        public static void ResetInstances()
        {
            // The next GetInstance call rebuilds the stores and reads the files again.
            instances = null;
        }

        private static List<QueueViewSettings> ViewsForAllInstances
        {
            get
            {
                List<QueueViewSettings> list = new List<QueueViewSettings>();
                foreach (MessagingSystemType messageSystem in MessagingSystemTypes.AvailableTypes)
                {
                    list.AddRange(instances[messageSystem].views);
                }

                return list;
            }
        }

        public static void Save()
        {
            // Nothing is written while no store has been built or while the queue views feature is
            // off.
            if (instances != null && FeaturesManager.Instance.QueueViews)
            {
                List<QueueViewSettings> viewsToSave = ViewsForAllInstances;
                viewsToSave.ForEach(view => view.BeforeSerialization());

                new SettingsSerializer<List<QueueViewSettings>>().SaveAsXML(viewsToSave, SettingsLocationHelper.UniversalUserFolderPath, ViewSettingsFileName);
                SaveViewAssignements();
            }
        }

        public static void SaveViewAssignements()
        {
            if (instances != null && FeaturesManager.Instance.QueueViews)
            {
                List<AssignedView> assignedViews = new List<AssignedView>();

                foreach (MessagingSystemType messageSystem in MessagingSystemTypes.AvailableTypes)
                {
                    foreach (KeyValuePair<string, QueueViewSettings> assignedView in instances[messageSystem].assignedViews)
                    {
                        // Assignments are stored by view name rather than by object, and Load
                        // resolves them back by name.
                        assignedViews.Add(new AssignedView()
                        {
                            Path = assignedView.Key,
                            ViewName = assignedView.Value.Name,
                            MessagingSystem = messageSystem
                        });
                    }
                }


                new SettingsSerializer<List<AssignedView>>().SaveAsXML(assignedViews, SettingsLocationHelper.UniversalUserFolderPath, ViewAssignmentsFileName);
            }
        }

        public void ReplaceAllViews(List<QueueViewSettings> newViews, MessagingSystemType messageSystemType)
        {
            views = newViews;

            // Assignments whose view is no longer in the new list are dropped; ToList takes the
            // keys first, so the removals do not disturb the query.
            foreach (string path in assignedViews.Where(v => !views.Contains(v.Value)).Select(v => v.Key).ToList())
                assignedViews.Remove(path);

            // Registering this instance lets an edited Clone take the place of the live store
            // before everything is saved.
            instances[messageSystemType] = this;
            Save();
        }

        private static void Load()
        {
            List<QueueViewSettings> loadedViews =
                new SettingsSerializer<List<QueueViewSettings>>().LoadFromXML(SettingsLocationHelper.UniversalUserFolderPath, ViewSettingsFileName, QESettingsLocationHelper.QE4UserFolderPath, QESettingsLocationHelper.QE3UserFolderPath);
            // Assignments are read only when the views file loaded, because they need views to
            // resolve against.
            if (loadedViews != null)
            {
                foreach (QueueViewSettings view in loadedViews)
                {
                    // Each view goes to the store of its own messaging system; a system that is
                    // not among the available types makes this indexer throw.
                    instances[view.MessagingSystem].views.Add(view);
                }

                List<AssignedView> assignedViews =
                    new SettingsSerializer<List<AssignedView>>().LoadFromXML(SettingsLocationHelper.UniversalUserFolderPath, ViewAssignmentsFileName, QESettingsLocationHelper.QE4UserFolderPath, QESettingsLocationHelper.QE3UserFolderPath);
                if (assignedViews != null)
                {
                    foreach (AssignedView assignedView in assignedViews)
                    {
                        QueueViewsRepository repository = instances[assignedView.MessagingSystem];
                        if (assignedView.ViewName != null)
                        {
                            QueueViewSettings view = repository.Views.FirstOrDefault(v => v.Name == assignedView.ViewName);
                            // Assignments that name a view which no longer exists are dropped
                            // silently.
                            if (view != null)
                                repository.assignedViews[assignedView.Path] = view;
                        }
                    }
                }
            }

            // Defaults are created once per user: the flag is set and the user settings are saved
            // right after.
            if (!UserSettings.Settings.AreDefaultViewsCreated)
            {
                DefaultViewsFactory?.CreateViews();

                UserSettings.Settings.AreDefaultViewsCreated = true;
                UserSettings.Save();
            }
        }

        public void SetView(QueueViewSettings newViewSettings, string path)
        {
            // A null view means unassign: the path loses its view, and the view list is unchanged.
            if (newViewSettings == null)
            {
                assignedViews.Remove(path);
                return;
            }

            // Views are matched by name without regard to case, so a view saved under an existing
            // name replaces it in place; for example, "Errors" replaces "errors".
            int index = views.FindIndex(v => v.Name.Equals(newViewSettings.Name, StringComparison.InvariantCultureIgnoreCase));
            if (index != -1)
            {
                views[index] = newViewSettings;
            }
            else
            {
                views.Add(newViewSettings);
            }

            // With a null path, the view is stored but assigned to no queue. Nothing here is saved
            // to disk.
            if (path != null)
                assignedViews[path] = newViewSettings;
        }

        public QueueViewSettings GetViewIfExists(QueueDataInfo queue)
        {
            // Returns null when the feature is off, even if an assignment exists.
            if (FeaturesManager.Instance.QueueViews && assignedViews.ContainsKey(queue.Path))
            {
                return assignedViews[queue.Path];
            }

            return null;
        }

        public QueueViewSettings GetView(QueueDataInfo queue)
        {
            return GetViewIfExists(queue) ?? QueueViewSettings.CreateDefaultFromUserSettings(queue.QueueType, null);
        }

        public List<string> GetAssignedQueuePaths(QueueViewSettings queueView)
        {
            // Names are compared with ==, so unlike SetView this match is case-sensitive.
            return assignedViews.Keys.Where(path => assignedViews[path].Name == queueView.Name).ToList();
        }

        public QueueViewsRepository Clone()
        {
            // The new list and map hold the same view objects, so a change to a view object shows
            // in both copies.
            return new QueueViewsRepository
                   {
                       views = new List<QueueViewSettings>(views),
                       assignedViews = new Dictionary<string, QueueViewSettings>(assignedViews),
                   };
        }

        public void UpdateExistingObject(QueueViewSettings queueViewSettings)
        {
            // ToList copies the pairs first, so map entries can be reassigned inside the loop.
            foreach (KeyValuePair<string, QueueViewSettings> item in assignedViews.ToList())
            {
                if (item.Value.Name == queueViewSettings.Name)
                    assignedViews[item.Key] = queueViewSettings;
            }

            int index = views.FindIndex(v => String.Equals(v.Name, queueViewSettings.Name, StringComparison.CurrentCultureIgnoreCase));
            if (index != -1)
                views[index] = queueViewSettings;
        }
    }

    /// <summary>
    /// One serialized row of CurrentQueueViews.xml: a queue path, the name of its view, and the
    /// messaging system whose store it belongs to.
    /// </summary>
    public class AssignedView
    {
        public string Path;

        public string ViewName;

        public MessagingSystemType MessagingSystem;
    }
}
