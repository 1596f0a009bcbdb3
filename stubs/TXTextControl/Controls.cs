// STAND-IN for the TX Text Control component: ServerTextControl (no window) and TextControl (the
// editor on screen) over the stand-in's document model. Not the vendor's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;

namespace TXTextControl
{
    /// <summary>
    /// The selection of the body (its start is the document's input position) or of a header or
    /// footer. Setting Text replaces the selected text and moves the position after it.
    /// </summary>
    [Serializable]
    public class Selection
    {
        internal Document doc;
        private TextPart part;
        private int start, length;

        internal Selection(Document doc, TextPart part) { this.doc = doc; this.part = part; }

        private string AllText { get { return part != null ? part.Text : doc.Text; } }

        public int Start
        {
            get { return Math.Min(part != null ? start : doc.InputPosition, AllText.Length); }
            set { if (part != null) start = value; else doc.InputPosition = value; }
        }

        public int Length
        {
            get { return Math.Max(0, Math.Min(length, AllText.Length - Start)); }
            set { length = value; }
        }

        public string Text
        {
            get { return AllText.Substring(Start, Length); }
            set
            {
                int at = Start;
                if (part != null) part.Replace(at, Length, value);
                else doc.Replace(at, Length, value);
                Start = at + value.Length;
                length = 0;
            }
        }

        /// <summary>The parts the selection touches: its header or footer, or the body sections.</summary>
        internal List<TextPart> Parts()
        {
            if (part != null) return new List<TextPart> { part };
            int from = Start, to = Start + Length, pos = 0;
            List<TextPart> parts = new List<TextPart>();
            foreach (Section s in doc.Sections)
            {
                int end = pos + s.Body.Text.Length;
                if (end >= from && pos <= to) parts.Add(s.Body);
                pos = end + 1;
            }
            return parts;
        }

        public string FontName { get { return Parts()[0].FontName; } set { Parts().ForEach(p => p.FontName = value); } }
        /// <summary>Font size in twips.</summary>
        public int FontSize { get { return Parts()[0].FontSize; } set { Parts().ForEach(p => p.FontSize = value); } }
        public bool Bold { get { return Parts()[0].Bold; } set { Parts().ForEach(p => p.Bold = value); } }
        public bool Italic { get { return Parts()[0].Italic; } set { Parts().ForEach(p => p.Italic = value); } }
        public bool Strikeout { get { return Parts()[0].Strikeout; } set { Parts().ForEach(p => p.Strikeout = value); } }
        public Color ForeColor { get { return Parts()[0].ForeColor; } set { Parts().ForEach(p => p.ForeColor = value); } }
        public Color TextBackColor { get { return Parts()[0].BackColor; } set { Parts().ForEach(p => p.BackColor = value); } }
        /// <summary>Applies to the text set after it.</summary>
        public FontUnderlineStyle Underline { get { return Parts()[0].Underline; } set { Parts().ForEach(p => p.Underline = value); } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(this); } }

        /// <summary>Inserts a document at the input position.</summary>
        public void Load(byte[] data, StreamType type)
        {
            // This stub ignores type and always reads the internal format before inserting it at
            // Start, whereas TX Text Control reads the data in the given format.
            doc.Insert(Formats.ReadInternal(data), Start);
        }
    }

    /// <summary>Tab positions are given in the control's PageUnit.</summary>
    public class ParagraphFormat
    {
        private Selection selection;
        internal ParagraphFormat(Selection selection) { this.selection = selection; }

        public int[] TabPositions
        {
            get { return selection.Parts()[0].TabPositions.Select(t => (int)Math.Round(selection.doc.ToUnit(t))).ToArray(); }
            set { int[] twips = value.Select(t => (int)Math.Round(selection.doc.FromUnit(t))).ToArray(); selection.Parts().ForEach(p => p.TabPositions = twips); }
        }

        public TabType[] TabTypes
        {
            get { return (TabType[])selection.Parts()[0].TabTypes.Clone(); }
            set { selection.Parts().ForEach(p => p.TabTypes = (TabType[])value.Clone()); }
        }
    }

    public class SectionCollection : IEnumerable
    {
        private Document doc;
        internal SectionCollection(Document doc) { this.doc = doc; }
        public int Count { get { return doc.Sections.Count; } }
        /// <summary>The section with the given one-based number.</summary>
        public Section this[int number] { get { return doc.Sections[number - 1]; } }
        public IEnumerator GetEnumerator() { return doc.Sections.ToList().GetEnumerator(); }

        /// <summary>Appends a section at the end and moves the input position into it.</summary>
        public bool Add(SectionBreakKind kind)
        {
            doc.AddSection(kind);
            doc.InputPosition = doc.Text.Length;
            return true;
        }

        /// <summary>The section at the input position.</summary>
        public Section GetItem()
        {
            int offset;
            return doc.Locate(doc.InputPosition, out offset);
        }
    }

    public class PageSize
    {
        private Document doc;
        internal PageSize(Document doc) { this.doc = doc; }
        public double Width { get { return doc.ToUnit(doc.PageWidth); } set { doc.PageWidth = doc.FromUnit(value); } }
        public double Height { get { return doc.ToUnit(doc.PageHeight); } set { doc.PageHeight = doc.FromUnit(value); } }
    }

    public class PageMargins
    {
        private Document doc;
        internal PageMargins(Document doc) { this.doc = doc; }
        public double Left { get { return doc.ToUnit(doc.MarginLeft); } set { doc.MarginLeft = doc.FromUnit(value); } }
        public double Top { get { return doc.ToUnit(doc.MarginTop); } set { doc.MarginTop = doc.FromUnit(value); } }
        public double Right { get { return doc.ToUnit(doc.MarginRight); } set { doc.MarginRight = doc.FromUnit(value); } }
        public double Bottom { get { return doc.ToUnit(doc.MarginBottom); } set { doc.MarginBottom = doc.FromUnit(value); } }
    }

    /// <summary>A document without a window.</summary>
    public class ServerTextControl : IDisposable
    {
        private Document doc;
        private Selection selection;

        public void Create() { doc = new Document(); selection = null; }
        public void Dispose() { doc = null; }
        public VersionInfo GetVersionInfo() { return new VersionInfo(); }

        public SectionCollection Sections { get { return new SectionCollection(doc); } }
        public Selection Selection { get { if (selection == null || selection.doc != doc) selection = new Selection(doc, null); return selection; } }
        public void SelectAll() { Selection.Start = 0; Selection.Length = doc.Text.Length; }
        public void ResetTextBackColor() { Selection.TextBackColor = Color.Empty; }
        public PageCollection GetPages() { return new PageCollection(Layout.Build(doc)); }
        public int Pages { get { return Layout.Build(doc).Count; } }
        public PageSize PageSize { get { return new PageSize(doc); } }
        public PageMargins PageMargins { get { return new PageMargins(doc); } }
        public MeasuringUnit PageUnit { get { return doc.PageUnit; } set { doc.PageUnit = value; } }
        public ImageCollection Images { get { return new ImageCollection(doc); } }
        public List<Table> Tables { get { return doc.Tables; } }
        public ApplicationFieldCollection ApplicationFields { get { return new ApplicationFieldCollection(doc); } }

        public void Load(string text, StreamType type)
        {
            doc = type == StreamType.RichTextFormat ? Formats.ReadRtf(text) : Formats.ReadPlain(text);
        }

        /// <summary>
        /// The stub ignores type and always reads the bytes as the internal format, whereas TX Text
        /// Control loads them in the binary format it is given.
        /// </summary>
        public void Load(byte[] data, StreamType type) { doc = Formats.ReadInternal(data); }

        public void Save(out string text, StreamType type)
        {
            text = type == StreamType.RichTextFormat ? Formats.WriteRtf(doc) : Formats.WritePlain(doc);
        }

        public void Save(out byte[] data, StreamType type) { data = Formats.WriteInternal(doc); }

        public void Save(string file, StreamType type, SaveSettings settings)
        {
            if (type == StreamType.AdobePDF) Formats.WritePdf(doc, file);
            else if (type == StreamType.InternalUnicodeFormat) File.WriteAllBytes(file, Formats.WriteInternal(doc));
            else File.WriteAllText(file, type == StreamType.RichTextFormat ? Formats.WriteRtf(doc) : Formats.WritePlain(doc), Encoding.Default);
        }

        /// <summary>Draws the page with the given one-based number on the printer's Graphics.</summary>
        public void Print(int page, PrintPageEventArgs e)
        {
            Layout.Paint(doc, Layout.Build(doc)[page - 1], new GraphicsPainter(e.Graphics));
        }
    }

    /// <summary>
    /// The editor on screen: shows the body text in an editable box. Typing changes the body text
    /// and the text of a merge field it touches.
    /// </summary>
    public class TextControl : System.Windows.Forms.Control
    {
        private Document doc = new Document();
        /// <summary>
        /// The stub edits the plain body text in a monospace TextBox, without formatting, headers
        /// or footers, whereas the TX Text Control editor shows formatted pages.
        /// </summary>
        private System.Windows.Forms.TextBox box = new System.Windows.Forms.TextBox();
        private string shown = "";
        private bool loading;

        public event EventHandler Changed;

        public TextControl()
        {
            box.Multiline = true;
            box.AcceptsTab = true;
            box.AcceptsReturn = true;
            box.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            box.WordWrap = false;
            box.Font = new Font(FontFamily.GenericMonospace, 10);
            box.TextChanged += BoxTextChanged;
            Controls.Add(box);
        }

        protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e)
        {
            box.Bounds = ClientRectangle;
            base.OnLayout(e);
        }

        public bool ReadOnly { get { return box.ReadOnly; } set { box.ReadOnly = value; } }
        public VersionInfo GetVersionInfo() { return new VersionInfo(); }
        public PageCollection GetPages() { return new PageCollection(TXTextControl.Layout.Build(doc)); }
        public ImageCollection Images { get { return new ImageCollection(doc); } }
        public ApplicationFieldCollection ApplicationFields { get { return new ApplicationFieldCollection(doc); } }

        /// <summary>
        /// type is ignored here and the data is always read as the internal format, unlike TX Text
        /// Control.
        /// </summary>
        public void Load(byte[] data, StreamType type)
        {
            doc = Formats.ReadInternal(data);
            ShowDocument();
        }

        public void Save(out byte[] data, StreamType type) { data = Formats.WriteInternal(doc); }

        private void ShowDocument()
        {
            loading = true;
            shown = doc.Text;
            box.Text = shown.Replace("\n", Environment.NewLine);
            loading = false;
        }

        private void BoxTextChanged(object sender, EventArgs e)
        {
            if (loading) return;
            string now = box.Text.Replace("\r\n", "\n");
            int prefix = 0;
            while (prefix < now.Length && prefix < shown.Length && now[prefix] == shown[prefix]) prefix++;
            int suffix = 0;
            while (suffix < now.Length - prefix && suffix < shown.Length - prefix && now[now.Length - 1 - suffix] == shown[shown.Length - 1 - suffix]) suffix++;
            bool whole = doc.Replace(prefix, shown.Length - prefix - suffix, now.Substring(prefix, now.Length - prefix - suffix));
            shown = now;
            // An edit across a section end stays in its section; the box then shows the model again.
            if (!whole)
            {
                int caret = box.SelectionStart;
                ShowDocument();
                box.SelectionStart = Math.Min(caret, box.TextLength);
            }
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
}
