/*
 * A dialog with the message lines at the top, the details in a scrolling box in the middle and an
 * OK button at the bottom. The details are separated by blank lines, and the OK button closes the
 * dialog through its DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TextControl.TPEdit
{
    /// <summary>
    /// Shows a message and, below it, the details in a read-only box.
    /// </summary>
    public class FailureDetailsDialog : Form
    {
        public FailureDetailsDialog(string title, string[] lines, List<string> details)
        {
            Text = title;
            Width = 600;
            Height = 400;
            MinimizeBox = false;

            TextBox detailsBox = new TextBox();
            detailsBox.Multiline = true;
            detailsBox.ReadOnly = true;
            detailsBox.ScrollBars = ScrollBars.Both;
            detailsBox.Dock = DockStyle.Fill;
            // All line breaks are first normalised to LF and then turned into Environment.NewLine,
            // because a multiline TextBox breaks lines only at CRLF.
            detailsBox.Text = String.Join("\n\n", details).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

            Label message = new Label();
            message.Text = String.Join(Environment.NewLine, lines);
            message.Dock = DockStyle.Top;
            // The label grows by 20 pixels per message line plus 10, so three lines give a height
            // of 70.
            message.Height = 20 * lines.Length + 10;
            message.Padding = new Padding(8);

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.Dock = DockStyle.Bottom;
            AcceptButton = okButton;

            // The fill box is added first, so it is docked last and fills the space the label and
            // button leave.
            Controls.Add(detailsBox);
            Controls.Add(message);
            Controls.Add(okButton);
        }
    }
}
