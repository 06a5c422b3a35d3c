/*
 * Maps XML element types named MSMQItem, MSMQGroup and MachineItem onto a small class tree, and
 * saves or loads a ProjectGroup as XML through SettingsSerializer. The parameterless Save and Load
 * use a fixed file name in the universal user folder, and Load also passes one extra earlier
 * folder to search. The path overloads read or write exactly the given file.
 */
using System;
using System.Collections.Generic;
using Evbevik.GUI.Shared.Settings;
using Evbevik.Common.Utils;
using Evbevik.Common.Projects;
using System.Xml.Serialization;

namespace Evbevik.GUI.Shared.Projects
{
    /// <summary>
    /// XmlInclude lets a List&lt;DeprecatedMSMQItem&gt; hold either subclass, since XmlSerializer
    /// must be told every derived type up front to read or write it through the base type.
    /// </summary>
    [XmlType(TypeName="MSMQItem"),
    XmlInclude(typeof(DeprecatedMSMQGroup)),
    XmlInclude(typeof(DeprecatedMachineItem))]
    public abstract class DeprecatedMSMQItem { }

    [XmlType(TypeName = "MSMQGroup")]
    public class DeprecatedMSMQGroup : DeprecatedMSMQItem
    {
        public String groupName;
        public bool multipleServers = true;
        public List<DeprecatedMSMQItem> items = new List<DeprecatedMSMQItem>();
    }

    [XmlType(TypeName = "MachineItem")]
    public class DeprecatedMachineItem : DeprecatedMSMQItem
    {
        [XmlElement(ElementName="machineName")]
        public String MachineName;

        public bool UseRemoteQueueProxy;
    }

    public static class ProjectPersistence
    {
        public static void Save(ProjectGroup projectGroup)
        {
            // Goes through the folder overload, which creates the folder if needed and shows any
            // failure through the error displayer instead of throwing.
            new SettingsSerializer<ProjectGroup>().SaveAsXML(projectGroup, SettingsLocationHelper.UniversalUserFolderPath, "QueueExplorer.qeproj");
        }

        public static void Save(ProjectGroup projectGroup, string filePath)
        {
            new SettingsSerializer<ProjectGroup>().SaveAsXML(projectGroup, filePath);
        }

        public static ProjectGroup Load()
        {
            // Returns null when no matching file exists or it fails to parse, because LoadFromXML
            // logs the error and yields default.
            return new SettingsSerializer<ProjectGroup>().LoadFromXML(SettingsLocationHelper.UniversalUserFolderPath, "QueueExplorer.qeproj", QESettingsLocationHelper.QE4UserFolderPath);
        }

        public static ProjectGroup Load(string filePath)
        {
            return new SettingsSerializer<ProjectGroup>().LoadFromXML(filePath);
        }
    }
}
