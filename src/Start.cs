/*
 * Starts the editor in stages: it installs exception handlers, loads the XML configuration beside
 * the executable, then loads local settings and fills in print and font defaults. After that it
 * sets up logging, checks the .NET runtime version, parses the command line and runs the main
 * form. One flag carries success from stage to stage, so the first stage that fails shows a
 * message box and every later stage is skipped. The filled-in RuntimeConfig instance is the state
 * handed to the main form. Unhandled exceptions are logged, shown in a details dialog, and end the
 * process with exit code -1.
 */
namespace TextControl.TPEdit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using log4net;
    using TextControl.External;
    using TextControl.Xml;
    using TXTextControl;

    class Start
    {
        /// <summary>
        /// A logger is fetched on every access and is named after Program, not Start, so entries
        /// from this class appear under that name.
        /// </summary>
        public static ILog LOGGER
        {
            get { return LogManager.GetLogger(typeof(Program)); }
        }

        /// <summary>
        /// The first argument is joined to the module name with a directory separator, so it must
        /// be a directory path. On failure the module name is added to the message and the original
        /// exception is kept as the inner exception.
        /// </summary>
        private static void loadAssembly(String executablePath, String moduleName)
        {
            try
            {
                Assembly.LoadFile(executablePath + Path.DirectorySeparatorChar + moduleName);
            }
            catch (Exception e)
            {
                throw new Exception("DLL " + moduleName + " konnte nicht geladen werden: " + e.Message, e);
            }
        }

        /// <summary>
        /// Steps: error handlers, check for the configuration file, reading the configuration, user
        /// settings and logging, runtime version check, command line, then the main window.
        /// </summary>
        public void start(String[] args)
        {
            // Every later stage runs only while this is true, so one failure stops the start
            // before the main window is created.
            var retValue = true;

            // This must happen before any window is created; CatchException sends UI-thread
            // exceptions to Application_ThreadException instead of the default Windows Forms error
            // dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

            var runtimeConfig = RuntimeConfig.Instance;

            Application.EnableVisualStyles();
            // Like the exception mode, this must be set before the first window is created.
            Application.SetCompatibleTextRenderingDefault(false);

            //---------------------------------------------
            //---------------------------------------------
            //--- Konfigurationsdatei pruefen fuer Start
            //---------------------------------------------
            //---------------------------------------------
            var path = Application.ExecutablePath;
            // The configuration sits beside the executable with the same base name and an .xml
            // extension, e.g. dir\App.exe gives dir\App.xml.
            var configFile = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(path) + ".xml";

            if (retValue)
            {
                if (!File.Exists(configFile))
                {
                    var message = String.Format("Fehler beim Lesen der Konfiguration:\n\nDatei fehlt: {0}", configFile);
                    MessageBox.Show(message, "Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    retValue = false;
                }
            }

            //---------------------------------------------
            //---------------------------------------------
            //--- Konfigurationsdatei einlesen
            //---------------------------------------------
            //---------------------------------------------
            if (retValue)
            {
                try
                {
            	    // Any read or parse error is shown in a message box and stops the start,
            	    // because later stages read runtimeConfig.config.
            	    runtimeConfig.config = Common.XmlFactory.LoadFromFile<Config.Config>(configFile);
                }
                catch (System.Exception e)
                {
                    var message = String.Format("Fehler beim Lesen der Konfiguration:\n\n{0}", e.Message);
                    MessageBox.Show(message, "Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    retValue = false;
                }
            }

            //---------------------------------------------
            //---------------------------------------------
            //--- Logging konfigurieren
            //---------------------------------------------
            //---------------------------------------------
            if (retValue)
            {
                try
                {
                    // The local settings are loaded by module name, and each print header and
                    // footer key below is read with a default and written back.
                    runtimeConfig.localSettings = LocalSettings.Load(Common.Utils.GetModuleName());

                    // Kopf/Fuss
                    runtimeConfig.localSettings.SetBoolParameter("Druck.KopfFuss", runtimeConfig.localSettings.GetBoolParameter("Druck.KopfFuss", true));
                    runtimeConfig.localSettings.SetParameter("Druck.Kopf.Links", runtimeConfig.localSettings.GetParameter("Druck.Kopf.Links", ""));
                    runtimeConfig.localSettings.SetParameter("Druck.Kopf.Mitte", runtimeConfig.localSettings.GetParameter("Druck.Kopf.Mitte", "${Datei}"));
                    runtimeConfig.localSettings.SetParameter("Druck.Kopf.Rechts", runtimeConfig.localSettings.GetParameter("Druck.Kopf.Rechts", ""));
                    runtimeConfig.localSettings.SetParameter("Druck.Fuss.Links", runtimeConfig.localSettings.GetParameter("Druck.Fuss.Links", "${Datum} ${Uhrzeit}"));
                    runtimeConfig.localSettings.SetParameter("Druck.Fuss.Mitte", runtimeConfig.localSettings.GetParameter("Druck.Fuss.Mitte", ""));
                    runtimeConfig.localSettings.SetParameter("Druck.Fuss.Rechts", runtimeConfig.localSettings.GetParameter("Druck.Fuss.Rechts", "Seite ${Seite} von ${Seiten}"));

                    // The config fonts act only as defaults: all eight properties are copied only
                    // when the local settings have no font of their own, so a stored user choice
                    // is kept.
                    if (runtimeConfig.localSettings.fixedFont == null)
                    {
                        runtimeConfig.localSettings.fixedFont = new Font();
                        runtimeConfig.localSettings.fixedFont.fontName = runtimeConfig.config.fixedFont.fontName;
                        runtimeConfig.localSettings.fixedFont.fontSize = runtimeConfig.config.fixedFont.fontSize;
                        runtimeConfig.localSettings.fixedFont.bold = runtimeConfig.config.fixedFont.bold;
                        runtimeConfig.localSettings.fixedFont.italic = runtimeConfig.config.fixedFont.italic;
                        runtimeConfig.localSettings.fixedFont.strikeout = runtimeConfig.config.fixedFont.strikeout;
                        runtimeConfig.localSettings.fixedFont.underline = runtimeConfig.config.fixedFont.underline;
                        runtimeConfig.localSettings.fixedFont.backgroundColor = runtimeConfig.config.fixedFont.backgroundColor;
                        runtimeConfig.localSettings.fixedFont.color = runtimeConfig.config.fixedFont.color;
                    }

                    if (runtimeConfig.localSettings.defaultFont == null)
                    {
                        runtimeConfig.localSettings.defaultFont = new Font();
                        runtimeConfig.localSettings.defaultFont.fontName = runtimeConfig.config.defaultFont.fontName;
                        runtimeConfig.localSettings.defaultFont.fontSize = runtimeConfig.config.defaultFont.fontSize;
                        runtimeConfig.localSettings.defaultFont.bold = runtimeConfig.config.defaultFont.bold;
                        runtimeConfig.localSettings.defaultFont.italic = runtimeConfig.config.defaultFont.italic;
                        runtimeConfig.localSettings.defaultFont.strikeout = runtimeConfig.config.defaultFont.strikeout;
                        runtimeConfig.localSettings.defaultFont.underline = runtimeConfig.config.defaultFont.underline;
                        runtimeConfig.localSettings.defaultFont.backgroundColor = runtimeConfig.config.defaultFont.backgroundColor;
                        runtimeConfig.localSettings.defaultFont.color = runtimeConfig.config.defaultFont.color;
                    }

                    // Logging is set up here, before the first log entries below are written.
                    Common.LogUtils.ConfigureLogFile(false);

                    FileInfo info = new FileInfo(Assembly.GetExecutingAssembly().Location);
                    // The "g" format gives the short date and time in the current culture.
                    string writeTime = info.LastWriteTime.ToString("g");
                    // The build time is taken from the file's last write time.
                    String version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                    Common.Execution.LOGGER.InfoFormat("Version {0} Erstellt {1}", version, writeTime);
                    Common.Execution.LOGGER.InfoFormat(".NET {0} installiert", Environment.Version.ToString());
                    // The arguments are joined again with ToString, so ones containing whitespace
                    // show in quotes.
                    Common.Execution.LOGGER.InfoFormat("Start: {0} {1}", Path.GetFileName(Application.ExecutablePath), Start.ToString(args, 0, args.Length));

                    // The level comes from the local settings key System.LogLevel and is applied
                    // after the startup lines above have been written.
                    Common.LogUtils.SetLogLevel(runtimeConfig.localSettings.GetParameter("System.LogLevel"));
                    LOGGER.DebugFormat("Geladene Konfiguration: {0}", configFile);
                }
                catch (System.Exception e)
                {
                    // An exception in loading the settings, copying the fonts or setting up
                    // logging ends up here and stops the start.
                    var message = String.Format("Fehler beim Lesen der Logging-Konfiguration:\n\n{0}", e.Message);
                    MessageBox.Show(message, "Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    retValue = false;
                }
            }

            //---------------------------------------------
            //---------------------------------------------
            //--- Process-Exit registrieren
            //---------------------------------------------
            //---------------------------------------------
            if (retValue)
            {
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
            }

            //---------------------------------------------
            //---------------------------------------------
            //--- Framework-Version pruefen
            //---------------------------------------------
            //---------------------------------------------
            if (retValue)
            {
                // These four values are the lowest accepted runtime version; they are compared
                // part by part, and a later part counts only when all earlier parts are equal.
                int majorR = 4;
                int minorR = 0;
                int buildR = 30319;
                int revisionR = 17001;

                System.Version version = System.Environment.Version;
                // For example, 4.0.30319.42000 passes because major, minor and build are equal and
                // 42000 is not below 17001, while 4.0.30319.1 fails at the revision and 3.5.x
                // fails at the major.
                if (version.Major < majorR) retValue = false;
                else if (version.Major == majorR)
                {
                    if (version.Minor < minorR) retValue = false;
                    else if (version.Minor == minorR)
                    {
                        if (version.Build < buildR) retValue = false;
                        else if (version.Build == buildR)
                        {
                            if (version.Revision < revisionR) retValue = false;
                        }
                    }
                }
                if (!retValue)
                {
                    String message = String.Format("Die aktuell installierte Version {0} der .Net Runtime entspricht nicht den Anforderungen!\n\nBitte installieren Sie eine Runtime mit mindestens der Version {1}.{2}.{3}.{4}!\n\nDer Start wird abgebrochen!",
                        version.ToString(), majorR, minorR, buildR, revisionR);
                    MessageBox.Show(message, "Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            //---------------------------------------------
            //---------------------------------------------
            //--- Kommandozeile einlesen und parsen
            //---------------------------------------------
            //---------------------------------------------
            if (retValue)
            {
                try
                {
                    // When dllCmd is set, a second line is read into the same CommandLine object
                    // after the process arguments.
                    runtimeConfig.commandLine.Read(args);
                    if (runtimeConfig.commandLine.dllCmd)
                    {
                        var line = TP20.KPD_LoadCmdLine(true);
                        LOGGER.InfoFormat("Starten mit zusätzlicher Kommandozeile: {0}", line);
                        runtimeConfig.commandLine.Read(line);
                    }
                    // This runs after both reads, so a notify value from either source is used.
                    ProcessCommandLine(runtimeConfig);
                }
                catch (System.Exception e)
                {
                    var message = String.Format("Fehler beim Lesen der Konfiguration:\n\n{0}", e.Message);
                    MessageBox.Show(message, "Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    retValue = false;
                }
            }

            //---------------------------------------------
            //---------------------------------------------
            //--- Start der Funktion
            //---------------------------------------------
            //---------------------------------------------
            if (retValue)
            {
                // This blocks until the main form closes.
                retValue = execute(runtimeConfig);
            }
        }

        /// <summary>
        /// It always returns true, because retValue is never changed after it is set.
        /// </summary>
        private static bool execute(RuntimeConfig runtimeConfig)
        {
            var retValue = true;

            if (retValue)
            {
                // A temporary ServerTextControl is created only to read the TX version for the log
                // and is disposed before the main form is built.
                ServerTextControl versionControl = new ServerTextControl();
                versionControl.Create();
                VersionInfo versionInfo = versionControl.GetVersionInfo();
                // The parts are written as "Major, Minor, ServicePack - Level".
                String txVersion = String.Format("{0}, {1}, {2} - {3}", versionInfo.Major, versionInfo.Minor, versionInfo.ServicePack, versionInfo.Level);
                versionControl.Dispose();
                String message = String.Format("TX-Version: {0}", txVersion);
                Common.Execution.LOGGER.InfoFormat(message);

                    //---------------------------------
                    //--- Programm ausfuehren (Forms)
                    //---------------------------------
                    TPEditForm mainForm = new TPEditForm(runtimeConfig);
                    // Application.Run starts the message loop and returns only when the main form
                    // is closed.
                    Application.Run(mainForm);
            }

            return retValue;
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Raised for exceptions no other handler caught; after logging and showing the dialog the
        /// process ends with exit code -1.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;

            LOGGER.Error("Unerwarteter Fehler bei der Verarbeitung: " + ex.Message, ex);
            String message = String.Format("Unerwarteter Fehler bei der Verarbeitung!\n{0}\n{1}", ex.Message, ex.StackTrace.ToString());
            List<String> parameter = new List<string>();
            parameter.Add(message);
            FailureDetailsDialog dialog = new FailureDetailsDialog("Hinweis (Ausnahme)", new String[] { "Bei der Verarbeitung sind Fehler aufgetreten.", "", "Bitte prüfen Sie die Log-Datei!" }, parameter);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ShowDialog();
            Environment.Exit(-1);
        }

        /// <summary>
        /// UI-thread exceptions arrive here because of the CatchException mode set at startup;
        /// after the dialog is closed, the process ends with exit code -1.
        /// </summary>
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Exception ex = e.Exception;

            LOGGER.Error("Unerwarteter Fehler bei der Verarbeitung: " + ex.Message, ex);
            String message = String.Format("Unerwarteter Fehler bei der Verarbeitung!\n{0}\n{1}", ex.Message, ex.StackTrace.ToString());
            List<String> parameter = new List<string>();
            parameter.Add(message);
            FailureDetailsDialog dialog = new FailureDetailsDialog("Hinweis (Thread)", new String[] { "Bei der Verarbeitung sind Fehler aufgetreten.", "", "Bitte prüfen Sie die Log-Datei!" }, parameter);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ShowDialog();
            Environment.Exit(-1);
        }

        /// <summary>
        /// It shows and logs the assembly name, then returns null so the assembly is still not
        /// found.
        /// </summary>
        private static Assembly AssemblyLoadError(object sender, ResolveEventArgs args)
        {
            var text = String.Format("Fehler beim Laden des Assemlies: " + args.Name);
            LOGGER.Error("Unerwarteter Fehler bei der Verarbeitung: " + text);
            MessageBox.Show(text);
            return null;
        }

        /// <summary>
        /// It joins args[start] up to args[end - 1] with single spaces and wraps any element
        /// containing whitespace in quotes, so ["a", "b c"] gives a "b c"; an empty range gives an
        /// empty string.
        /// </summary>
        private static String ToString(String[] args, int start, int end)
        {
            StringBuilder retValue = new StringBuilder();
            for (int i = start; i < end; i++)
            {
                if (i > start) retValue.Append(" ");
                if (Common.Utils.containsWhiteSpace(args[i]))
                {
                    retValue.Append("\"");
                    retValue.Append(args[i]);
                    retValue.Append("\"");
                }
                else retValue.Append(args[i]);
            }
            return retValue.ToString();
        }

        /// <summary>
        /// Only a positive notify value is taken as the parent window handle; zero or a negative
        /// value leaves hwndParent unchanged.
        /// </summary>
        public static void ProcessCommandLine(RuntimeConfig runtimeConfig)
        {
            var commandLine = runtimeConfig.commandLine;
            if (commandLine.notify > 0)
            {
                runtimeConfig.hwndParent = new IntPtr(commandLine.notify);
            }
        }
    }
}
