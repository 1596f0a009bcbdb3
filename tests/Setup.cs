/*
 * Builds the program's shared runtime state for tests and loads documents the way the program
 * does. Runtime refills the RuntimeConfig singleton and points user settings at a fresh temp
 * folder through XDG_CONFIG_HOME. Load then builds a DataModel from that runtime's command line,
 * and Document puts the model's current control data into a ServerTextControl. The singleton and
 * the environment variable are process-wide, so test parallelization is switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TextControl.Common;
using TextControl.TPEdit;
using TextControl.Xml;
using TXTextControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TextControl.TPEdit.Tests
{
    /// <summary>
    /// The program's RuntimeConfig as Start fills it: TPEdit.xml, fresh user settings with the
    /// print defaults, and the given command line.
    /// </summary>
    static class Setup
    {
        public static RuntimeConfig Runtime(params string[] args)
        {
            // The singleton is reused, so every call overwrites the config, settings and command
            // line left by the previous test.
            RuntimeConfig runtime = RuntimeConfig.Instance;
            runtime.config = XmlFactory.LoadFromFile<Config.Config>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TPEdit.xml"));
            // A new folder per call makes the settings start empty.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder());
            runtime.localSettings = LocalSettings.Load("TPEdit");
            runtime.localSettings.defaultFont = runtime.config.defaultFont;
            runtime.localSettings.fixedFont = runtime.config.fixedFont;
            runtime.localSettings.SetParameter("Druck.Kopf.Mitte", "${Datei}");
            runtime.localSettings.SetParameter("Druck.Fuss.Rechts", "Seite ${Seite} von ${Seiten}");
            runtime.commandLine = new CommandLine();
            runtime.commandLine.Read(args);
            return runtime;
        }

        public static string Folder()
        {
            // The N format gives 32 hex digits without hyphens, so folder names do not collide;
            // the folders are never removed.
            string folder = Path.Combine(Path.GetTempPath(), "tpedit-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Loads the document of the command line the way the main window does.</summary>
        public static DataModel Load(RuntimeConfig runtime, int flags)
        {
            DataModel model = new DataModel(runtime);
            Control control = new Control();
            control.name = control.filename = runtime.commandLine.document;
            control.codepage = runtime.commandLine.codepage;
            model.LoadControl = control;
            model.Process(flags);
            return model;
        }

        public static ServerTextControl Document(DataModel model)
        {
            ServerTextControl textControl = new ServerTextControl();
            textControl.Create();
            // The error list passed here is discarded.
            TextControlUtils.SetData("test", textControl, model.GetControlData(model.CurrentControlName), new List<string>());
            return textControl;
        }
    }
}
