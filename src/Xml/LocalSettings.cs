/*
 * Per-user settings serialized with XmlSerializer. Load reads module.xml from the application-data
 * folder, or starts with empty settings, and keeps the path in fileName, which is not serialized.
 * Save writes the whole object back to that path and creates the folder if needed. Parameters are
 * pairs of strings, and the bool helpers store True or False as text.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace TextControl.Xml
{
    /// <summary>
    /// Per-user settings, kept as &lt;module&gt;.xml in the user's application-data folder.
    /// </summary>
    public class LocalSettings
    {
        /// <summary>
        /// Save depends on this path, and only Load sets it, so instances that are saved must come
        /// from Load.
        /// </summary>
        [XmlIgnore]
        public string fileName;

        public Font fixedFont;
        public Font defaultFont;

        [XmlArrayItem("parameter")]
        public ParameterList parameters = new ParameterList();

        /// <summary>
        /// Gives empty settings when the user has none yet.
        /// </summary>
        public static LocalSettings Load(string module)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), module + ".xml");
            LocalSettings settings = File.Exists(file) ? Common.XmlFactory.LoadFromFile<LocalSettings>(file) : new LocalSettings();
            settings.fileName = file;
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            // StreamWriter replaces any existing file.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new XmlSerializer(typeof(LocalSettings)).Serialize(writer, this);
            }
        }

        public string GetParameter(string key)
        {
            return parameters.Get(key);
        }

        public string GetParameter(string key, string defaultValue)
        {
            return parameters.Get(key) ?? defaultValue;
        }

        public void SetParameter(string key, string value)
        {
            parameters.Set(key, value);
        }

        public bool GetBoolParameter(string key, bool defaultValue)
        {
            string value = parameters.Get(key);
            // bool.Parse accepts True or False in any letter case, as SetBoolParameter writes
            // them, and throws for any other text.
            return value != null ? bool.Parse(value) : defaultValue;
        }

        public void SetBoolParameter(string key, bool value)
        {
            parameters.Set(key, value.ToString());
        }
    }
}
