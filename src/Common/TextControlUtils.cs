/*
 * Moves documents between files or byte arrays and a ServerTextControl, and the file extension
 * selects the format. No failure escapes these methods. Each one logs the exception through
 * log4net, adds a message to the caller's errors list and returns false, null or nothing, so the
 * caller must check the list or the return value. Byte arrays always use the internal Unicode
 * format, so data from GetData can go back through either SetData overload. Text files go through
 * an explicit codepage in both directions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using log4net;
using TXTextControl;

namespace TextControl.Common
{
    /// <summary>
    /// Loading and saving of documents; the format follows the file's extension.
    /// </summary>
    public static class TextControlUtils
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(TextControlUtils));

        /// <summary>
        /// .rtf is read as RTF, .tx in the component's internal format, .tx4 through its header
        /// (which gives the page), anything else as plain text in the codepage. Except for .tx the
        /// page and the font are applied. A missing or unreadable file gives an error and false.
        /// </summary>
        public static bool LoadFromFile(ServerTextControl textControl, string file, int codepage, Xml.Page page, Xml.Font font, List<string> errors, List<string> hints)
        {
            // Checked first so that a missing file gets its own message instead of the generic
            // load error from the catch.
            if (!File.Exists(file))
            {
                errors.Add(String.Format("Datei nicht gefunden: {0}", file));
                return false;
            }
            try
            {
                // ToLowerInvariant makes the extension check ignore case, so .RTF and .rtf are
                // treated alike.
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".tx")
                {
                    // The bytes go to the control unchanged and without a codepage. The early
                    // return skips both the page and the font settings below.
                    textControl.Load(File.ReadAllBytes(file), StreamType.InternalUnicodeFormat);
                    return true;
                }
                if (extension == ".rtf")
                {
                    // The bytes are decoded with the given codepage before loading, so the
                    // codepage must match the file's encoding. Encoding.GetEncoding throws for an
                    // unknown codepage, and the catch below then turns that into an error and
                    // false.
                    textControl.Load(Encoding.GetEncoding(codepage).GetString(File.ReadAllBytes(file)), StreamType.RichTextFormat);
                }
                else if (extension == ".tx4")
                {
                    // TX4 fills the page from its header, so the configured page stays as it is.
                    page = new Xml.Page();
                    // GetContent fills the fresh Page from the file header and receives the errors
                    // list for its own messages. A null result returns false here without adding a
                    // message.
                    byte[] content = TX4.GetContent(page, file, errors);
                    if (content == null)
                    {
                        return false;
                    }
                    // The TX4 content is decoded and loaded like any plain-text file.
                    textControl.Load(Encoding.GetEncoding(codepage).GetString(content), StreamType.PlainText);
                }
                else
                {
                    textControl.Load(Encoding.GetEncoding(codepage).GetString(File.ReadAllBytes(file)), StreamType.PlainText);
                }

                // Page values are in millimetres. The unit is switched to millimetres for these
                // assignments and then restored. For example, an A4 page sets 210 by 297 no matter
                // which unit the control otherwise uses.
                if (page != null)
                {
                    MeasuringUnit unit = textControl.PageUnit;
                    textControl.PageUnit = MeasuringUnit.Millimeter;
                    textControl.PageSize.Width = page.size.width;
                    textControl.PageSize.Height = page.size.height;
                    textControl.PageMargins.Left = page.margin.left;
                    textControl.PageMargins.Top = page.margin.top;
                    textControl.PageMargins.Right = page.margin.right;
                    textControl.PageMargins.Bottom = page.margin.bottom;
                    textControl.PageUnit = unit;
                }
                if (font != null)
                {
                    // SelectAll followed by setting the Selection properties formats the whole
                    // document in one pass.
                    textControl.SelectAll();
                    textControl.Selection.FontName = font.fontName;
                    // Font sizes are given in points but the control takes twips, at 20 twips per
                    // point. So 10.5 pt becomes 210, and the int cast drops any fraction of a
                    // twip.
                    textControl.Selection.FontSize = (int)(font.fontSize * 20);
                    textControl.Selection.Bold = font.bold;
                    textControl.Selection.Italic = font.italic;
                    textControl.Selection.Strikeout = font.strikeout;
                    textControl.Selection.Underline = font.underline ? FontUnderlineStyle.Single : FontUnderlineStyle.None;
                    // An empty colour gives black text and an empty background gives Color.Empty.
                    // Any other value goes through ColorTranslator.FromHtml, for example #FF0000.
                    // That call throws on an unknown value, and the catch then reports the whole
                    // load as failed.
                    textControl.Selection.ForeColor = String.IsNullOrEmpty(font.color) ? Color.Black : ColorTranslator.FromHtml(font.color);
                    textControl.Selection.TextBackColor = String.IsNullOrEmpty(font.backgroundColor) ? Color.Empty : ColorTranslator.FromHtml(font.backgroundColor);
                    // Collapses the selection so that the select-all does not stay active after
                    // loading.
                    textControl.Selection.Length = 0;
                }
                return true;
            }
            catch (Exception e)
            {
                LOGGER.Error("Fehler beim Laden von " + file, e);
                errors.Add(String.Format("Fehler beim Laden von {0}:\n{1}", file, e.Message));
                return false;
            }
        }

        public static byte[] GetData(string name, ServerTextControl textControl, List<string> errors)
        {
            try
            {
                byte[] data;
                // The internal format is always used, so these bytes can be passed back to SetData
                // or to TextControl.Load.
                textControl.Save(out data, StreamType.InternalUnicodeFormat);
                return data;
            }
            catch (Exception e)
            {
                LOGGER.Error("Fehler beim Lesen von " + name, e);
                errors.Add(String.Format("Fehler beim Lesen von {0}:\n{1}", name, e.Message));
                // Null tells the caller that nothing was read, and the reason is already in
                // errors.
                return null;
            }
        }

        public static void SetData(string name, ServerTextControl textControl, byte[] data, List<string> errors)
        {
            try
            {
                // Replaces the control's whole document, whereas the Selection overload inserts
                // the data.
                textControl.Load(data, StreamType.InternalUnicodeFormat);
            }
            catch (Exception e)
            {
                LOGGER.Error("Fehler beim Setzen von " + name, e);
                errors.Add(String.Format("Fehler beim Setzen von {0}:\n{1}", name, e.Message));
            }
        }

        /// <summary>
        /// Inserts the data at the selection.
        /// </summary>
        public static void SetData(string name, Selection selection, byte[] data, List<string> errors)
        {
            try
            {
                selection.Load(data, StreamType.InternalUnicodeFormat);
            }
            catch (Exception e)
            {
                LOGGER.Error("Fehler beim Einfügen von " + name, e);
                errors.Add(String.Format("Fehler beim Einfügen von {0}:\n{1}", name, e.Message));
            }
        }

        /// <summary>
        /// .rtf, .tx and .pdf in their format, anything else as plain text in the codepage;
        /// characters the codepage lacks are replaced, with a hint.
        /// </summary>
        public static void SaveToFile(ServerTextControl textControl, string file, int codepage, List<string> errors, List<string> hints)
        {
            try
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                // The control writes .pdf and .tx files directly, so the codepage plays no part
                // for them.
                if (extension == ".pdf")
                {
                    textControl.Save(file, StreamType.AdobePDF, new SaveSettings());
                }
                else if (extension == ".tx")
                {
                    textControl.Save(file, StreamType.InternalUnicodeFormat, new SaveSettings());
                }
                else
                {
                    string text;
                    // Every extension other than .rtf is saved as plain text, for example .txt or
                    // .csv.
                    textControl.Save(out text, extension == ".rtf" ? StreamType.RichTextFormat : StreamType.PlainText);
                    byte[] data;
                    try
                    {
                        // The first attempt uses an exception fallback only to find out whether
                        // the codepage lacks any character. If it does, the text is encoded again
                        // with the encoding's default fallback, which substitutes the missing
                        // characters, and a hint is added.
                        data = Encoding.GetEncoding(codepage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback).GetBytes(text);
                    }
                    catch (EncoderFallbackException)
                    {
                        hints.Add(String.Format("Nicht alle Zeichen sind in Codepage {0} darstellbar; sie wurden in {1} ersetzt.", codepage, file));
                        data = Encoding.GetEncoding(codepage).GetBytes(text);
                    }
                    // The file is written only after the whole text has been encoded.
                    File.WriteAllBytes(file, data);
                }
                // Only successful saves are logged here; failures are logged in the catch.
                LOGGER.InfoFormat("Gespeichert: {0}", file);
            }
            catch (Exception e)
            {
                LOGGER.Error("Fehler beim Speichern von " + file, e);
                errors.Add(String.Format("Fehler beim Speichern von {0}:\n{1}", file, e.Message));
            }
        }
    }
}
