/*
 * Main editor window. It builds its menus and status strip in code and loads the command line's
 * document through the DataModel before it is first shown. Afterwards UpdateModel copies the
 * editor's content into the model before every save, export or print. These actions first set
 * their inputs on the model, such as the export path or printer settings, and then Run calls
 * DataModel.Process with flag bits on a BackgroundWorker. The menu stays disabled until that
 * worker completes. Only the start-up load and the save on closing call Process directly on the UI
 * thread. Report shows the errors and hints the model has collected, except in batch mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using TXTextControl;

namespace TextControl.TPEdit
{
    /// <summary>
    /// Main window: the editor, the menus and a status bar. Loading at the start runs at once;
    /// saving, export, PDF and printing run on a background worker that reports to the status bar.
    /// </summary>
    public class TPEditForm : Form
    {
        private RuntimeConfig runtimeConfig;
        private DataModel dataModel;
        private TXTextControl.TextControl textControl = new TXTextControl.TextControl();
        private MenuStrip menu = new MenuStrip();
        private ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
        private ToolStripProgressBar progressBar = new ToolStripProgressBar();
        private ToolStripButton cancelButton = new ToolStripButton("Abbrechen");

        public TPEditForm(RuntimeConfig runtimeConfig)
        {
            this.runtimeConfig = runtimeConfig;
            this.dataModel = new DataModel(runtimeConfig);
            CommandLine commandLine = runtimeConfig.commandLine;
            Width = 900;
            Height = 700;

            ToolStripMenuItem file = new ToolStripMenuItem("&Datei");
            ToolStripMenuItem saveItem = new ToolStripMenuItem("&Speichern", null, delegate { Save(false); });
            saveItem.ShortcutKeys = Keys.Control | Keys.S;
            ToolStripMenuItem saveAsItem = new ToolStripMenuItem("Speichern &unter...", null, delegate { Save(true); });
            // In read-only mode both save items are disabled and the editor rejects input, and
            // OnFormClosing then does not ask about saving.
            saveItem.Enabled = saveAsItem.Enabled = !commandLine.readOnly;
            file.DropDownItems.Add(saveItem);
            file.DropDownItems.Add(saveAsItem);
            file.DropDownItems.Add(new ToolStripMenuItem("&Exportieren...", null, delegate { Export(DataModel.EXPORT, "Exportieren", "Textdateien (*.txt)|*.txt|RTF (*.rtf)|*.rtf|Alle Dateien (*.*)|*.*"); }));
            file.DropDownItems.Add(new ToolStripMenuItem("&PDF erzeugen...", null, delegate { Export(DataModel.PDFEXPORT, "PDF erzeugen", "PDF (*.pdf)|*.pdf"); }));
            file.DropDownItems.Add(new ToolStripMenuItem("&Drucken...", null, delegate { Print(); }));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(new ToolStripMenuItem("&Beenden", null, delegate { Close(); }));
            ToolStripMenuItem help = new ToolStripMenuItem("&?");
            help.DropDownItems.Add(new ToolStripMenuItem("&Info...", null, delegate { new AboutBox().ShowDialog(this); }));
            menu.Items.Add(file);
            menu.Items.Add(help);

            StatusStrip status = new StatusStrip();
            statusLabel.Spring = true;
            statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            cancelButton.Enabled = false;
            // The cancel button only sets the model's flag. It is enabled only while a worker
            // runs, and Run clears the flag before each start.
            cancelButton.Click += delegate { dataModel.SetCancellationPending(true); };
            status.Items.Add(statusLabel);
            status.Items.Add(progressBar);
            status.Items.Add(cancelButton);

            textControl.Dock = DockStyle.Fill;
            textControl.ReadOnly = commandLine.readOnly;
            Controls.Add(textControl);
            // The editor is added first, so it is docked last and fills the area left by the
            // status strip and the menu.
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // Open runs before the Changed handler is attached, so loading the start document
            // cannot mark it dirty through this handler.
            Open(commandLine);
            // Every edit marks the current control dirty, and OnFormClosing checks that state.
            textControl.Changed += delegate { dataModel.SetDirty(dataModel.CurrentControlName); };

            // Im Batch-Modus schliesst das Fenster nach der Verarbeitung selbst.
            if (commandLine.batch)
                Shown += delegate { Close(); };
        }

        /// <summary>
        /// Loads or joins the document of the command line with its watermark, and saves it in batch
        /// mode; without a document, or when it could not be loaded, a new empty one is opened.
        /// </summary>
        private void Open(CommandLine commandLine)
        {
            if (!String.IsNullOrEmpty(commandLine.document))
            {
                // The command-line document is described as a Control keyed by its path, so name
                // and filename are equal. It is handed to the model as LoadControl before Process
                // runs.
                Control control = new Control();
                control.name = commandLine.document;
                control.filename = commandLine.document;
                control.titel = commandLine.titel;
                control.codepage = commandLine.codepage;
                control.readOnly = commandLine.readOnly;
                dataModel.LoadControl = control;

                // The flags are bits. For example, concat with a watermark in batch mode gives
                // CONCAT | WATERMARK | SAVE, so a batch run saves directly after joining.
                int flags = commandLine.concat ? DataModel.CONCAT : DataModel.LOAD;
                if (commandLine.watermark != null)
                    flags |= DataModel.WATERMARK;
                if (commandLine.batch)
                    flags |= DataModel.SAVE;
                dataModel.Process(flags);
                Report();
            }

            // The editor shows the model's current control. If there is none, a control named
            // CONTROL_NAME_NEW is registered and made current, and UpdateModel stores the editor's
            // content as its data.
            if (dataModel.CurrentControlName != null)
            {
                textControl.Load(dataModel.GetControlData(dataModel.CurrentControlName), StreamType.InternalUnicodeFormat);
            }
            else
            {
                Control control = new Control();
                control.name = DataModel.CONTROL_NAME_NEW;
                control.titel = commandLine.titel;
                control.codepage = commandLine.codepage;
                dataModel.AddControl(control);
                // Must be set before UpdateModel, which stores its data under the current name.
                dataModel.CurrentControlName = control.name;
                UpdateModel();
                // In langtext mode the new control also starts with an empty supplement list.
                if (commandLine.langtext)
                    dataModel.UpdateControl(control.name, new List<Supplement>());
            }
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            string name = dataModel.CurrentControlName;
            // An explicit title wins. Otherwise the placeholder name of a new document is shown as
            // it is, and a path is reduced to its file name, so a path ending in a.rtf shows
            // a.rtf.
            Text = !String.IsNullOrEmpty(runtimeConfig.commandLine.titel) ? runtimeConfig.commandLine.titel
                 : name == DataModel.CONTROL_NAME_NEW ? name : Path.GetFileName(name);
        }

        /// <summary>
        /// Hands the editor's document to the model.
        /// </summary>
        private void UpdateModel()
        {
            byte[] data;
            // Stored in the internal format, the same format Open uses when it loads from the
            // model.
            textControl.Save(out data, StreamType.InternalUnicodeFormat);
            dataModel.UpdateControl(dataModel.CurrentControlName, data);
        }

        /// <summary>
        /// Errors in the details dialog, hints in a message box; in batch mode neither.
        /// </summary>
        private void Report()
        {
            if (runtimeConfig.commandLine.batch)
                return;
            if (dataModel.Errors.Count > 0)
                new FailureDetailsDialog("Hinweis", new String[] { "Bei der Verarbeitung sind Fehler aufgetreten." }, new List<string>(dataModel.Errors)).ShowDialog();
            if (dataModel.Hints.Count > 0)
                MessageBox.Show(String.Join("\n", dataModel.Hints), "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private string AskFile(string title, string filter)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = title;
                dialog.Filter = filter;
                dialog.InitialDirectory = dataModel.GetDocumentPath();
                // Null means the user cancelled. The dialog starts in the model's document folder.
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// Puts the editor's document and its merge-field texts into the model; a new document, or
        /// saveAs, first asks for the file. False when the user cancelled.
        /// </summary>
        private bool PrepareSave(bool saveAs)
        {
            // The control is fetched under its old name before ChangeControlName renames it, so
            // the object updated below is the renamed one.
            Control control = dataModel.GetControl(dataModel.CurrentControlName);
            if (runtimeConfig.commandLine.langtext)
                dataModel.UpdateCurrentSupplements(textControl);
            UpdateModel();
            // A new document always needs a file name, even for a plain save.
            if (saveAs || control.name == DataModel.CONTROL_NAME_NEW)
            {
                string file = AskFile("Speichern unter", "Textdateien (*.txt)|*.txt|RTF (*.rtf)|*.rtf|TX (*.tx)|*.tx|Alle Dateien (*.*)|*.*");
                if (file == null)
                    return false;
                // The model key, the filename and the current name all change to the chosen path,
                // so name and filename stay equal, as in Open.
                dataModel.ChangeControlName(control, file);
                control.filename = file;
                dataModel.CurrentControlName = file;
                UpdateTitle();
            }
            return true;
        }

        private void Save(bool saveAs)
        {
            if (PrepareSave(saveAs))
                Run(DataModel.SAVE);
        }

        private void Export(int flag, string title, string filter)
        {
            string file = AskFile(title, filter);
            if (file != null)
            {
                // The editor is copied into the model only after a file has been chosen, so a
                // cancelled dialog changes nothing.
                UpdateModel();
                dataModel.ExportPath = file;
                Run(flag);
            }
        }

        private void Print()
        {
            UpdateModel();
            // The page count comes from the editor's layout and sets the page range the dialog
            // accepts.
            int pages = textControl.GetPages().Count;
            using (PrintDialog dialog = new PrintDialog())
            {
                dialog.AllowSomePages = true;
                dialog.PrinterSettings.MinimumPage = 1;
                dialog.PrinterSettings.MaximumPage = pages;
                dialog.PrinterSettings.FromPage = 1;
                dialog.PrinterSettings.ToPage = pages;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // When the user picks all pages, From and To may still hold numbers typed for a
                // range, so they are reset to the full range, for example 1 to 12 for twelve
                // pages.
                if (dialog.PrinterSettings.PrintRange == PrintRange.AllPages)
                {
                    dialog.PrinterSettings.FromPage = 1;
                    dialog.PrinterSettings.ToPage = pages;
                }
                dataModel.PrinterSettings = dialog.PrinterSettings;
            }
            int flags = DataModel.PRINT;
            // Headers and footers are printed unless the local setting Druck.KopfFuss is False. A
            // value that bool.Parse cannot read throws here.
            if (runtimeConfig.localSettings.GetBoolParameter("Druck.KopfFuss", true))
                flags |= DataModel.HEADER;
            Run(flags);
        }

        /// <summary>
        /// Runs the steps on a background worker; the status bar shows each state, and "Abbrechen"
        /// stops a print run between pages.
        /// </summary>
        private void Run(int flags)
        {
            // Cleared before each run so that a cancel from an earlier run does not stop this one.
            dataModel.SetCancellationPending(false);
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            // DoWork runs on a pool thread and receives the flags as the worker argument. An
            // exception thrown there arrives in RunWorkerCompleted as e.Error.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = dataModel.Process((int)e.Argument); };
            // ProgressChanged runs on the UI thread, so it may set controls. The percentage is
            // clamped because a progress bar throws for values outside 0 to 100, so 130 is shown
            // as 100.
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                statusLabel.Text = e.UserState as string;
                progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                // Runs on the UI thread. It releases the worker and re-enables the menu before
                // Report, and a worker exception is added to the model's errors so Report shows it
                // with the others.
                dataModel.BackgroundWorker = null;
                menu.Enabled = true;
                cancelButton.Enabled = false;
                statusLabel.Text = dataModel.State;
                if (e.Error != null)
                    dataModel.Errors.Add(e.Error.Message);
                Report();
            };
            // Only worker runs add USEPROGRESS. The direct Process calls in Open and OnFormClosing
            // leave it out.
            dataModel.BackgroundWorker = worker;
            // The menu stays disabled while a run is active, so no second worker can start on the
            // same model.
            menu.Enabled = false;
            cancelButton.Enabled = true;
            worker.RunWorkerAsync(flags | DataModel.USEPROGRESS);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only in interactive, editable sessions with a dirty document. Cancel keeps the
            // window open, and so does cancelling the file dialog for a new document. Yes saves
            // synchronously through Process before the window closes.
            if (!runtimeConfig.commandLine.batch && !runtimeConfig.commandLine.readOnly && dataModel.IsDirty())
            {
                DialogResult answer = MessageBox.Show(this, "Das Dokument wurde geändert. Sollen die Änderungen gespeichert werden?",
                    Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel)
                    e.Cancel = true;
                else if (answer == DialogResult.Yes)
                {
                    if (PrepareSave(false))
                    {
                        dataModel.Process(DataModel.SAVE);
                        Report();
                    }
                    else
                        e.Cancel = true;
                }
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Local settings are written only here, when the window has closed, so settings
            // changed during the session are saved only at that point.
            runtimeConfig.localSettings.Save();
            base.OnFormClosed(e);
        }
    }
}
