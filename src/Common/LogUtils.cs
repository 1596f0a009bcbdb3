/*
 * Sets up log4net so the root logger writes to a UTF-8 file in the temp folder, named after the
 * executable, and lets the root level be changed later by name; it also holds a shared logger and
 * a generic XML file loader. ConfigureLogFile should run first, since it sets the level to Info,
 * which SetLogLevel can then override.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using TextControl.TPEdit;

namespace TextControl.Common
{
    public static class LogUtils
    {
        /// <summary>
        /// Writes the log to &lt;module&gt;.log in the temp folder at level Info; the logger name is
        /// written without its first part.
        /// </summary>
        public static void ConfigureLogFile(bool appendToFile)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            PatternLayout layout = new PatternLayout();
            // Registering the converter under this name is what lets the pattern below use
            // %shortlogger.
            layout.AddConverter("shortlogger", typeof(LoggerPatternConverter));
            layout.ConversionPattern = "%date %-5level %shortlogger - %message%newline";
            layout.ActivateOptions();

            FileAppender appender = new FileAppender();
            appender.File = Path.Combine(Path.GetTempPath(), Utils.GetModuleName() + ".log");
            appender.AppendToFile = appendToFile;
            appender.Encoding = Encoding.UTF8;
            appender.Layout = layout;
            // ActivateOptions applies the properties set above, so all of them must be set before
            // this call.
            appender.ActivateOptions();

            // Clearing first means a second call replaces the appender instead of writing every
            // line twice.
            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = Level.Info;
            hierarchy.Configured = true;
        }

        /// <summary>
        /// Sets the root level by its name, e.g. DEBUG; null or an unknown name keeps the level.
        /// </summary>
        public static void SetLogLevel(string name)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            // An unknown name gives null from the lookup, and the null check keeps a null name
            // from reaching it.
            Level level = name != null ? hierarchy.LevelMap[name] : null;
            if (level != null)
            {
                hierarchy.Root.Level = level;
                hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
            }
        }
    }

    public static class Execution
    {
        public static readonly ILog LOGGER = LogManager.GetLogger(typeof(Execution));
    }

    public static class XmlFactory
    {
        public static T LoadFromFile<T>(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
