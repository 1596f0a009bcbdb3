/*
 * Holds the settings shared across the program as one instance created when the class is first
 * used. Only commandLine exists after construction; Start fills the other fields during startup.
 */
namespace TextControl.TPEdit
{
    using System;
    using log4net;
    using TextControl.TPEdit.Config;
    using TextControl.Xml;

    public class RuntimeConfig
    {
        private static ILog LOGGER = LogManager.GetLogger(typeof(RuntimeConfig));
        private static readonly RuntimeConfig runtimeConfig = new RuntimeConfig();

        public static RuntimeConfig Instance { get { return runtimeConfig; }  }

        public Config.Config config;
        public CommandLine commandLine;
        public LocalSettings localSettings;
        /// <summary>
        /// Stays IntPtr.Zero unless the command line gives a positive notify value.
        /// </summary>
        public IntPtr hwndParent;

        private RuntimeConfig()
        {
            commandLine = new CommandLine();
        }
    }
}
