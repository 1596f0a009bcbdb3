// STAND-IN for the TX Text Control component (TXTextControl.dll), a Windows-only commercial
// word-processing library that no package registry serves. Written from TPEdit's calls only:
// one small in-memory document model (sections, paragraphs, header/footer parts, page number
// fields, merge fields, images) with a simple line layout. Not the vendor's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace TXTextControl
{
    /// <summary>
    /// Imitates a small part of a word-processing component as an in-memory model. A Document holds
    /// sections, each with a body TextPart and optional header and footer parts. Body positions run
    /// across all sections, and each section end counts as one '\n'. Locate and StartOf convert
    /// between a document position and a section with an offset inside it. Every edit goes through
    /// TextPart.Replace, Split or Append, which shift or move the part's field and underline spans
    /// so they stay on their text. Images are either inline, with page 0 and a text position that
    /// edits move, or pinned to a page number and location. Only these behaviours are modelled, and
    /// they prove nothing about the real component.
    /// </summary>
    public enum SectionBreakKind { NewPage, Continuous }
    public enum HeaderFooterType { Header, Footer, FirstPageHeader, FirstPageFooter }
    public enum MeasuringUnit { Twips, Millimeter }
    public enum TabType { LeftTab, CenterTab, RightTab }
    public enum FontUnderlineStyle { None, Single, SingleAccounting, ThickSingle }
    public enum NumberFormat { Numeric }
    [Flags]
    public enum ImageInsertionMode { AsCharacter = 1, Behind = 2, SwapPlacement = 4 }
    public enum StreamType { InternalUnicodeFormat, RichTextFormat, PlainText, AdobePDF }
    public enum ImageSaveMode { InternalImageList }

    /// <summary>A text range that moves with edits; a merge field also takes in edits it touches.</summary>
    [Serializable]
    public class Span
    {
        internal int start, length;

        internal void Shift(int at, int removed, int inserted, bool absorb)
        {
            int end = at + removed;
            if (absorb && at <= start + length && end >= start)
            {
                int newStart = Math.Min(start, at);
                length = Math.Max(start + length, end) - newStart + inserted - removed;
                start = newStart;
            }
            else if (start >= end)
                start += inserted - removed;
            else if (start > at)
                start = at + inserted;
        }
    }

    /// <summary>Text of a body or header/footer part with its font, tabs, fields and underlines.</summary>
    [Serializable]
    internal class TextPart
    {
        public string Text = "";
        public List<ApplicationField> Fields = new List<ApplicationField>();
        public List<PageNumberField> PageFields = new List<PageNumberField>();
        public List<Span> Underlines = new List<Span>();
        public string FontName = "Arial";
        public int FontSize = 200;
        public bool Bold, Italic, Strikeout;
        public Color ForeColor = Color.Black, BackColor = Color.Empty;
        public FontUnderlineStyle Underline = FontUnderlineStyle.None;
        public int[] TabPositions = Enumerable.Range(1, 14).Select(i => i * 1134).ToArray();
        public TabType[] TabTypes = new TabType[14];

        public void Replace(int at, int removed, string text)
        {
            at = Math.Max(0, Math.Min(at, Text.Length));
            removed = Math.Max(0, Math.Min(removed, Text.Length - at));
            Text = Text.Remove(at, removed).Insert(at, text);
            foreach (ApplicationField f in Fields) f.Shift(at, removed, text.Length, true);
            foreach (PageNumberField f in PageFields) f.Shift(at, removed, text.Length, false);
            foreach (Span u in Underlines) u.Shift(at, removed, text.Length, false);
            if (Underline != FontUnderlineStyle.None && text.Length > 0)
                Underlines.Add(new Span { start = at, length = text.Length });
        }

        /// <summary>Appends another part's text with its fields, as an insertion does.</summary>
        public void Append(TextPart other)
        {
            int offset = Text.Length;
            Text += other.Text;
            Move(other.Fields, Fields, 0, offset);
            Move(other.PageFields, PageFields, 0, offset);
            Move(other.Underlines, Underlines, 0, offset);
        }

        /// <summary>Moves the spans starting at from or later to another part, shifted by offset.</summary>
        private static void Move<T>(List<T> source, List<T> target, int from, int offset) where T : Span
        {
            foreach (T span in source.Where(x => x.start >= from).ToList())
            {
                source.Remove(span);
                span.start += offset;
                target.Add(span);
            }
        }

        public TextPart Split(int at)
        {
            TextPart tail = new TextPart { FontName = FontName, FontSize = FontSize, Bold = Bold, Italic = Italic, ForeColor = ForeColor, BackColor = BackColor };
            tail.Text = Text.Substring(at);
            Text = Text.Substring(0, at);
            Move(Fields, tail.Fields, at, -at);
            Move(PageFields, tail.PageFields, at, -at);
            Move(Underlines, tail.Underlines, at, -at);
            return tail;
        }

        public List<Paragraph> Paragraphs()
        {
            List<Paragraph> list = new List<Paragraph>();
            int start = 0;
            foreach (string p in Text.Split('\n'))
            {
                list.Add(new Paragraph(start + 1, p));
                start += p.Length + 1;
            }
            return list;
        }
    }

    [Serializable]
    internal class Document
    {
        public List<Section> Sections = new List<Section>();
        public List<Image> Images = new List<Image>();
        public List<Table> Tables = new List<Table>();
        public double PageWidth = 11906, PageHeight = 16838;
        public double MarginLeft = 1134, MarginTop = 1134, MarginRight = 1134, MarginBottom = 1134;
        public MeasuringUnit PageUnit = MeasuringUnit.Twips;
        public int InputPosition;
        [NonSerialized] public HeaderFooter Active;

        public Document() { AddSection(SectionBreakKind.NewPage); }

        public Section AddSection(SectionBreakKind kind)
        {
            Section s = new Section(this);
            s.Format.BreakKind = kind;
            if (Sections.Count > 0)
            {
                TextPart last = Sections[Sections.Count - 1].Body;
                s.Body.FontName = last.FontName; s.Body.FontSize = last.FontSize;
            }
            Sections.Add(s);
            return s;
        }

        /// <summary>The body text of all sections; a section end counts as one '\n'.</summary>
        public string Text { get { return String.Join("\n", Sections.Select(s => s.Body.Text)); } }

        public Section Locate(int position, out int offset)
        {
            offset = Math.Max(0, position);
            foreach (Section s in Sections)
            {
                if (offset <= s.Body.Text.Length) return s;
                offset -= s.Body.Text.Length + 1;
            }
            Section lastSection = Sections[Sections.Count - 1];
            offset = lastSection.Body.Text.Length;
            return lastSection;
        }

        public int StartOf(Section section)
        {
            int start = 0;
            foreach (Section s in Sections)
            {
                if (s == section) break;
                start += s.Body.Text.Length + 1;
            }
            return start;
        }

        /// <summary>
        /// Replaces body text; a range that runs past its section's end is cut there. Returns false
        /// when it was cut. Inline images after the edit move with the text.
        /// </summary>
        public bool Replace(int position, int removed, string text)
        {
            int offset;
            Section s = Locate(position, out offset);
            int cut = Math.Min(removed, s.Body.Text.Length - offset);
            int at = StartOf(s) + offset;
            foreach (Image i in Images.Where(i => i.page == 0 && i.TextPosition >= at + cut))
                i.TextPosition += text.Length - cut;
            s.Body.Replace(offset, cut, text);
            return cut == removed;
        }

        /// <summary>
        /// Inserts another document at a body position: the text before it stays in that section,
        /// the first inserted section joins it, later ones follow as sections of their own, and
        /// the text after the position goes to the end of the last one.
        /// </summary>
        public void Insert(Document other, int position)
        {
            int offset;
            Section s = Locate(position, out offset);
            int at = StartOf(s) + offset;
            int insertedLength = other.Text.Length;
            foreach (Image i in Images.Where(i => i.page == 0 && i.TextPosition >= at))
                i.TextPosition += insertedLength;
            TextPart tail = s.Body.Split(offset);
            int index = Sections.IndexOf(s);
            Section last = s;
            for (int k = 0; k < other.Sections.Count; k++)
            {
                Section o = other.Sections[k];
                if (k == 0)
                {
                    s.Body.Append(o.Body);
                    s.Body.FontName = o.Body.FontName; s.Body.FontSize = o.Body.FontSize;
                    s.Format.RestartPageNumbering |= o.Format.RestartPageNumbering;
                    foreach (var hf in o.HeadersAndFooters.parts)
                        if (!s.HeadersAndFooters.parts.ContainsKey(hf.Key)) s.HeadersAndFooters.parts[hf.Key] = hf.Value;
                }
                else
                {
                    o.doc = this;
                    Sections.Insert(++index, o);
                    last = o;
                }
            }
            last.Body.Append(tail);
            int pageOffset = Layout.Build(this).First(p => p.section == s).Number - 1;
            foreach (Image i in other.Images)
            {
                if (i.page == 0) i.TextPosition += at;
                else i.page += pageOffset;
                Images.Add(i);
            }
            InputPosition = at + insertedLength;
        }

        public Document Copy()
        {
            return Formats.ReadInternal(Formats.WriteInternal(this));
        }

        public double ToUnit(double twips) { return PageUnit == MeasuringUnit.Millimeter ? twips / 56.69291338582677 : twips; }
        public double FromUnit(double value) { return PageUnit == MeasuringUnit.Millimeter ? value * 56.69291338582677 : value; }
    }

    [Serializable]
    public class Section
    {
        internal Document doc;
        internal TextPart Body = new TextPart();
        private SectionFormat format = new SectionFormat();
        private HeaderFooterCollection headersAndFooters;

        internal Section(Document doc)
        {
            this.doc = doc;
            headersAndFooters = new HeaderFooterCollection(this);
        }

        public int Number { get { return doc.Sections.IndexOf(this) + 1; } }
        public SectionFormat Format { get { return format; } }
        public HeaderFooterCollection HeadersAndFooters { get { return headersAndFooters; } }
    }

    [Serializable]
    public class SectionFormat
    {
        public SectionBreakKind BreakKind { get; set; }
        public bool RestartPageNumbering { get; set; }
    }

    [Serializable]
    public class HeaderFooterCollection
    {
        internal Dictionary<HeaderFooterType, HeaderFooter> parts = new Dictionary<HeaderFooterType, HeaderFooter>();
        private Section section;

        internal HeaderFooterCollection(Section section) { this.section = section; }

        public HeaderFooter GetItem(HeaderFooterType type)
        {
            HeaderFooter hf;
            return parts.TryGetValue(type, out hf) ? hf : null;
        }

        public bool Add(HeaderFooterType type)
        {
            if (parts.ContainsKey(type)) return false;
            parts[type] = new HeaderFooter(section);
            return true;
        }
    }

    [Serializable]
    public class HeaderFooter
    {
        internal TextPart Part = new TextPart();
        internal Section section;
        private Selection selection;

        internal HeaderFooter(Section section)
        {
            this.section = section;
            Part.FontName = section.Body.FontName;
            Part.FontSize = section.Body.FontSize;
            selection = new Selection(section.doc, Part);
        }

        public Selection Selection { get { selection.doc = section.doc; return selection; } }
        public IEnumerable<Paragraph> Paragraphs { get { return Part.Paragraphs(); } }
        public PageNumberFieldCollection PageNumberFields { get { return new PageNumberFieldCollection(this); } }

        public void Activate() { section.doc.Active = this; }
        public void Deactivate() { if (section.doc.Active == this) section.doc.Active = null; }
    }

    public class Paragraph
    {
        internal Paragraph(int start, string text) { Start = start; Text = text; }
        /// <summary>One-based position of the first character.</summary>
        public int Start { get; private set; }
        public int Length { get { return Text.Length; } }
        public string Text { get; private set; }
    }

    public class PageNumberFieldCollection : IEnumerable
    {
        private HeaderFooter owner;
        internal PageNumberFieldCollection(HeaderFooter owner) { this.owner = owner; }
        public int Count { get { return owner.Part.PageFields.Count; } }
        public IEnumerator GetEnumerator() { return owner.Part.PageFields.GetEnumerator(); }

        /// <summary>Puts the field at the header's or footer's input position.</summary>
        public bool Add(PageNumberField field)
        {
            field.start = owner.Selection.Start;
            owner.Part.PageFields.Add(field);
            return true;
        }
    }

    [Serializable]
    public class PageNumberField : Span
    {
        public PageNumberField(int startNumber, NumberFormat format) { StartNumber = startNumber; NumberFormat = format; }
        public int StartNumber { get; set; }
        public NumberFormat NumberFormat { get; set; }
        public bool Editable { get; set; }
        public bool DoubledInputPosition { get; set; }
    }

    [Serializable]
    public class ApplicationField : Span
    {
        internal TextPart part;
        internal ApplicationField(TextPart part, string typeName, string[] parameters) { this.part = part; TypeName = typeName; Parameters = parameters; }
        public string TypeName { get; private set; }
        public string[] Parameters { get; private set; }
        public string Text { get { return part.Text.Substring(start, Math.Min(length, part.Text.Length - start)); } }
    }

    public class ApplicationFieldCollection : IEnumerable
    {
        private Document doc;
        internal ApplicationFieldCollection(Document doc) { this.doc = doc; }
        public IEnumerator GetEnumerator() { return doc.Sections.SelectMany(s => s.Body.Fields).ToList().GetEnumerator(); }
    }

    [Serializable]
    public class Image
    {
        internal byte[] data;
        internal int page;

        public Image(System.Drawing.Image image)
        {
            // The picture is kept as PNG; a metafile is drawn onto a bitmap of its size first.
            using (Bitmap bitmap = new Bitmap(Math.Max(1, image.Width), Math.Max(1, image.Height)))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                Init(stream.ToArray());
            }
        }

        public Image(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            Init(copy.ToArray());
        }

        internal Image(string fileName, int textPosition)
        {
            FileName = fileName;
            TextPosition = textPosition;
            if (File.Exists(fileName)) Init(File.ReadAllBytes(fileName));
            else Size = new Size(1440, 1440);
        }

        private void Init(byte[] bytes)
        {
            data = bytes;
            using (System.Drawing.Image picture = Picture())
                Size = new Size((int)(picture.Width * 1440 / picture.HorizontalResolution), (int)(picture.Height * 1440 / picture.VerticalResolution));
        }

        internal System.Drawing.Image Picture() { return data == null ? null : System.Drawing.Image.FromStream(new MemoryStream(data)); }

        public string Name { get; set; }
        public string FileName { get; set; }
        public int TextPosition { get; set; }
        /// <summary>Position in twips: on its page for a page image, beside its line for an inline one.</summary>
        public Point Location { get; set; }
        /// <summary>Size of the picture in twips at 100 %.</summary>
        public Size Size { get; private set; }
        public int HorizontalScaling { get; set; } = 100;
        public int VerticalScaling { get; set; } = 100;
        public ImageInsertionMode InsertionMode { get; set; } = ImageInsertionMode.AsCharacter;
        public bool Sizeable { get; set; } = true;
        public bool Moveable { get; set; } = true;
    }

    public class ImageCollection : IEnumerable
    {
        private Document doc;
        internal ImageCollection(Document doc) { this.doc = doc; }
        public IEnumerator GetEnumerator() { return doc.Images.ToList().GetEnumerator(); }

        public bool Add(Image image, int textPosition)
        {
            image.page = 0;
            image.TextPosition = textPosition;
            doc.Images.Add(image);
            return true;
        }

        public bool Add(Image image, int page, Point location, ImageInsertionMode mode)
        {
            image.page = page;
            image.Location = location;
            image.InsertionMode = mode;
            doc.Images.Add(image);
            return true;
        }

        public bool Remove(Image image) { return doc.Images.Remove(image); }
    }

    [Serializable]
    public class Table { public List<TableCell> Cells { get; } = new List<TableCell>(); }
    [Serializable]
    public class TableCell { public TableCellFormat CellFormat { get; } = new TableCellFormat(); }
    [Serializable]
    public class TableCellFormat { public Color BackColor { get; set; } }

    public class Page
    {
        internal List<Layout.Line> lines = new List<Layout.Line>();
        internal List<Image> inlineImages = new List<Image>();
        internal List<Point> inlinePositions = new List<Point>();
        internal Section section;
        public int Number { get; internal set; }
        public int Section { get { return section.Number; } }
        public int NumberInSection { get; internal set; }
        /// <summary>The page in twips.</summary>
        public Rectangle Bounds { get; internal set; }
    }

    public class PageCollection : IEnumerable
    {
        private List<Page> pages;
        internal PageCollection(List<Page> pages) { this.pages = pages; }
        public int Count { get { return pages.Count; } }
        public IEnumerator GetEnumerator() { return pages.GetEnumerator(); }
    }

    public class VersionInfo
    {
        internal VersionInfo()
        {
            Version v = typeof(VersionInfo).Assembly.GetName().Version;
            Major = v.Major; Minor = v.Minor; ServicePack = v.Build; Level = v.Revision;
        }
        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int ServicePack { get; private set; }
        public int Level { get; private set; }
    }

    public class SaveSettings
    {
        public ImageSaveMode ImageSaveMode { get; set; }
    }
}
