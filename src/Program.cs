/*
 * Entry point that runs the start sequence and catches any exception escaping it, showing the
 * message and stack trace in a failure dialog instead of crashing.
 */
namespace TextControl.TPEdit
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and controls need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            try
            {
                var program = new Start();
                program.start(args);
            }
            catch (System.Exception e)
            {
                // This handler only sees exceptions that escape Start.start itself, which has its
                // own handlers.
                String message = String.Format("Unerwarteter Fehler bei der Verarbeitung!\n{0}\n{1}", e.Message, e.StackTrace.ToString());
                List<String> parameter = new List<string>();
                parameter.Add(message);
                FailureDetailsDialog dialog = new FailureDetailsDialog("Hinweis (Programm)", new String[] { "Bei der Verarbeitung sind Fehler aufgetreten.", "", "Bitte prüfen Sie die Log-Datei!" }, parameter);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowDialog();
            }
        }
    }
}
