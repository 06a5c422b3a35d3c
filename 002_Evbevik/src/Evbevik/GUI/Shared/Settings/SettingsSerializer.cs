/*
 * Reads and writes settings objects of type T as XML files, XML strings, binary files or byte
 * arrays. XML goes through one XmlSerializer per T, built once and kept in a cache held by the
 * base class. Binary uses BinaryFormatter. Folder-based overloads combine the folder and file
 * name, and the load side picks the file through SettingsLocationHelper.GetLoadSettingsPath with a
 * list of earlier folders. File loads log failures and return default(T), folder-based saves show
 * failures through the error displayer, and the full-path XML save and the byte-array methods
 * throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Utils;
using Net.AMightyOak;

namespace Evbevik.GUI.Shared.Settings
{
    public class SettingsSerializer<T> : SettingsSerializerBase
    {
		/// <summary>
		/// Writes to fullPath + ".save" first and then swaps files: the old .bak is deleted, the
		/// current file becomes the new .bak, and the .save file takes the real name. If
		/// serialization throws, the existing file is left untouched. File.Move fails when its
		/// target exists, which is why the old backup is removed first. Exceptions are not caught
		/// here.
		/// </summary>
		public void SaveAsXML(T settings, string fullPath)
        {
            XmlSerializer serializer = GetSerializer();
            string newPath = fullPath + ".save";
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            // Entitize writes carriage returns inside values as character references, so
            // multi-line text reads back unchanged instead of being normalised.
            xmlSettings.NewLineHandling = NewLineHandling.Entitize;
            xmlSettings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(newPath, xmlSettings))
            {
                serializer.Serialize(writer, settings);
                writer.Close();
            }
            string backupPath = fullPath + ".bak";
            // File.Delete does nothing when the file is absent, so the first save, which has no
            // backup yet, does not fail here.
            File.Delete(backupPath);
            if (File.Exists(fullPath))
            {
                File.Move(fullPath, backupPath);
            }
            File.Move(newPath, fullPath);
        }

        /// <summary>
        /// Creates the folder if it is missing, and turns any failure, including one during the
        /// file swap, into an error dialog rather than an exception.
        /// </summary>
        public void SaveAsXML(T settings, string settingsFolder, string settingsFileName)
        {
            string fullPath = Path.Combine(settingsFolder, settingsFileName);
            try
            {
                if (!Directory.Exists(settingsFolder))
                {
                    Directory.CreateDirectory(settingsFolder);
                }
                SaveAsXML(settings, fullPath);
            }
            catch (Exception ex)
            {
                ErrorDisplayerFactory.Instance.DisplayError("Cannot save QueueExplorer settings to file " + fullPath, ex);
            }
        }

		public void SaveAsBinary(T settings, string fullPath)
		{
			try
			{
				BinaryFormatter formatter = new BinaryFormatter();
                // Writes straight to fullPath with FileMode.Create, overwriting any existing file,
                // without the .save/.bak swap that the XML save uses.
                formatter.TypeFormat = System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded;
				using (FileStream writer = new FileStream(fullPath, FileMode.Create))
				{
					formatter.Serialize(writer, settings);
					writer.Close();
				}
			}
			catch (Exception ex)
			{
                ErrorDisplayerFactory.Instance.DisplayError("Cannot save QueueExplorer settings to file " + fullPath, ex);
			}
		}

        public void SaveAsBinary(T settings, string settingsFolder, string settingsFileName)
        {
            string fullPath = Path.Combine(settingsFolder, settingsFileName);
            try
            {
                if (!Directory.Exists(settingsFolder))
                {
                    Directory.CreateDirectory(settingsFolder);
                }
                SaveAsBinary(settings, fullPath);
            }
            catch (Exception ex)
            {
                ErrorDisplayerFactory.Instance.DisplayError("Cannot save QueueExplorer settings to file " + fullPath, ex);
            }
        }

        /// <summary>
        /// Static and typed as Object, so any serializable value can be turned into bytes.
        /// LoadFromBytes reverses this by casting back to T, and the cast throws if the stored
        /// object is not a T.
        /// </summary>
        public static byte[] SaveToBytes(Object settings)
        {
            var formatter = new BinaryFormatter { TypeFormat = System.Runtime.Serialization.Formatters.FormatterTypeStyle.TypesWhenNeeded };
            using (var writer = new MemoryStream())
            {
                formatter.Serialize(writer, settings);
                return writer.ToArray();
            }
        }

        public static T LoadFromBytes(byte[] bytes)
        {
            var formatter = new BinaryFormatter();
            using (var reader = new MemoryStream(bytes))
            {
                return (T)formatter.Deserialize(reader);
            }
        }

        /// <summary>
        /// Uses the cached serializer but default writer settings, so the string is not indented.
        /// </summary>
        public string SaveToXMLString(T settings)
        {
            XmlSerializer serializer = GetSerializer();
            StringBuilder builder = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(builder))
            {
                serializer.Serialize(writer, settings);
            }
            return builder.ToString();
        }

		/// <summary>
		/// Returns default(T) for null input and for any parse or cast failure; the exception is
		/// discarded.
		/// </summary>
		public T LoadFromXMLString(string xml)
		{
			if (xml != null)
			{
				try
				{
					return (T)GetSerializer().Deserialize(new StringReader(xml));
				}
				catch
				{
				}
			}

			return default(T);
		}

		/// <summary>
		/// A missing file is not an error and yields default(T). A read or parse failure is logged
		/// and also yields default(T), so callers check for null rather than catch.
		/// </summary>
		public T LoadFromXML(string fullPath)
        {
            T settings = default(T);
            try
            {
                if (File.Exists(fullPath))
                {
                    XmlSerializer deserializer = GetSerializer();
                    using (StreamReader reader = new StreamReader(fullPath))
                    {
						settings = (T)deserializer.Deserialize(reader);
                        reader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Instance.Error("Cannot load QueueExplorer settings from file " + fullPath, ex);
            }
            return settings;
        }

		/// <summary>
		/// An optional binder replaces the formatter's type resolution, which lets callers map
		/// stored type names onto other types while reading.
		/// </summary>
		public T LoadFromBinary(string fullPath, SerializationBinder binder = null)
		{
			T settings = default(T);
			try
			{
				if (File.Exists(fullPath))
				{
					BinaryFormatter deserializer = new BinaryFormatter();
                    if(binder != null)
                    {
                        deserializer.Binder = binder;
                    }
					using (var reader = new FileStream(fullPath, FileMode.Open))
					{
						settings = (T)deserializer.Deserialize(reader);
                        reader.Close();
                    }
                }
            }
			catch (Exception ex)
			{
                LogFactory.Instance.Error("Cannot load QueueExplorer settings from file " + fullPath, ex);
			}
            return settings;
		}

        /// <summary>
        /// GetLoadSettingsPath decides whether folderPath or one of previousFolders supplies the
        /// file. The chosen path is then read as in the single-path overload.
        /// </summary>
        public T LoadFromXML(string folderPath, string fileName, params string[] previousFolders)
        {
			return LoadFromXML(SettingsLocationHelper.GetLoadSettingsPath(folderPath, fileName, previousFolders));
        }
        
		public T LoadFromBinary(string folderPath, string fileName, params string[] previousFolders)
        {
            return LoadFromBinary(SettingsLocationHelper.GetLoadSettingsPath(folderPath, fileName, previousFolders));
        }
        
		public T LoadFromBinary(string folderPath, string fileName, SerializationBinder binder, params string[] previousFolders)
        {
            return LoadFromBinary(SettingsLocationHelper.GetLoadSettingsPath(folderPath, fileName, previousFolders), binder);
        }

        /// <summary>
        /// Builds an XmlSerializer for T plus the extra types SerializableExtraTypes reports for T,
        /// and caches it by type under a lock so concurrent callers share one instance. The event
        /// handlers belong to whichever SettingsSerializer instance first built the serializer.
        /// </summary>
        private XmlSerializer GetSerializer()
        {
            lock (xmlSerializerCache)
            {
                if(xmlSerializerCache.ContainsKey(typeof (T)))
                {
                    return xmlSerializerCache[typeof(T)];
                }
                var extraTypes = SerializableExtraTypes.GetTypes(typeof (T)).ToArray();

                var serializer = new XmlSerializer(typeof(T), extraTypes);
			
                // UnreferencedObject aborts deserialization with an XmlException. An unknown
                // element is only logged and then skipped, so files with extra elements still
                // load.
                serializer.UnknownElement += this.serializer_UnknownElement;
                serializer.UnreferencedObject += this.serializer_UnreferencedObject;
                xmlSerializerCache[typeof (T)] = serializer;
                return serializer;
            }
        }

        private void serializer_UnreferencedObject(object sender, UnreferencedObjectEventArgs e)
        {
            throw new XmlException("Unreferenced object during (de)serialization: " + e.ToString());
        }

        private void serializer_UnknownElement(object sender, XmlElementEventArgs e)
        {
            String message = "Unknown element during (de)serialization: " + e.Element.Name +
                "\r\nExpected elements: " + e.ExpectedElements;
			LogFactory.Instance.Error(message);
        }
	}
}
