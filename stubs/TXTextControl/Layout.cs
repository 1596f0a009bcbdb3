// STAND-IN for the TX Text Control component: page layout and drawing of the stand-in's
// document model, shared by the PDF writer and printing. Not the vendor's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TXTextControl
{
    internal interface IPainter
    {
        void Text(double x, double y, string text, TextPart font);
        void Rule(double x1, double x2, double y);
        void Picture(System.Drawing.Image picture, RectangleF twips);
        void Fill(RectangleF twips, Color color);
    }

    /// <summary>
    /// Lines per page follow from the page height, the margins and the font size; a paragraph
    /// wraps at the width the font's average character width allows. A NewPage section and a
    /// form feed start a new page.
    /// </summary>
    internal static class Layout
    {
        internal class Line
        {
            public TextPart part;
            public string text;
            public double y;
            public bool underline;
        }

        public static double LineHeight(TextPart part) { return part.FontSize * 1.2; }

        /// <summary>
        /// Width is estimated as character count times a fixed fraction of the font size rather
        /// than measured with real font metrics. Line breaks and page counts therefore differ from
        /// those of the real component.
        /// </summary>
        public static double TextWidth(string text, TextPart part)
        {
            string name = part.FontName.ToLowerInvariant();
            bool fixedPitch = name.Contains("courier") || name.Contains("consolas") || name.Contains("mono") || name.Contains("console");
            return text.Length * part.FontSize * (fixedPitch ? 0.6 : 0.5);
        }

        /// <summary>
        /// Layout uses the section body's single font size and wraps at an average character count.
        /// Per-character formatting, tables and real font measurement, which drive layout in the
        /// real component, play no part here.
        /// </summary>
        public static List<Page> Build(Document doc)
        {
            List<Page> pages = new List<Page>();
            Page page = null;
            double y = 0;
            double bottom = doc.PageHeight - doc.MarginBottom;
            double width = doc.PageWidth - doc.MarginLeft - doc.MarginRight;
            Func<Section, Page> newPage = s =>
            {
                Page p = new Page { Number = pages.Count + 1, section = s, Bounds = new Rectangle(0, 0, (int)doc.PageWidth, (int)doc.PageHeight) };
                p.NumberInSection = pages.Count(q => q.section == s) + 1;
                pages.Add(p);
                y = doc.MarginTop;
                return p;
            };
            foreach (Section section in doc.Sections)
            {
                TextPart body = section.Body;
                if (page == null || section.Format.BreakKind == SectionBreakKind.NewPage)
                    page = newPage(section);
                double lh = LineHeight(body);
                int perLine = Math.Max(1, (int)(width / TextWidth("x", body)));
                int sectionStart = doc.StartOf(section);
                foreach (Paragraph paragraph in body.Paragraphs())
                {
                    int start = paragraph.Start - 1;
                    bool underline = Underlined(body, start, paragraph.Length);
                    string[] blocks = paragraph.Text.Split('\f');
                    for (int b = 0; b < blocks.Length; b++)
                    {
                        if (b > 0) page = newPage(section);
                        string rest = blocks[b];
                        do
                        {
                            int cut = rest.Length;
                            if (cut > perLine)
                            {
                                int space = rest.LastIndexOf(' ', perLine);
                                cut = space > 0 ? space + 1 : perLine;
                            }
                            if (y + lh > bottom && y > doc.MarginTop) page = newPage(section);
                            page.lines.Add(new Line { part = body, text = rest.Substring(0, cut), y = y, underline = underline });
                            y += lh;
                            rest = rest.Substring(cut);
                        } while (rest.Length > 0);
                    }
                    foreach (Image image in doc.Images.Where(i => i.page == 0 && i.TextPosition >= sectionStart + start && i.TextPosition <= sectionStart + start + paragraph.Length))
                    {
                        double h = image.Size.Height * image.VerticalScaling / 100.0;
                        if (y + h > bottom && y > doc.MarginTop) page = newPage(section);
                        page.inlineImages.Add(image);
                        page.inlinePositions.Add(new Point((int)doc.MarginLeft + image.Location.X, (int)y));
                        y += h;
                    }
                }
            }
            return pages;
        }

        private static bool Underlined(TextPart part, int start, int length)
        {
            return part.Underlines.Any(u => u.start <= start + length && u.start + u.length > start);
        }

        /// <summary>Draws one page: pictures behind the text, header, body, inline pictures, footer.</summary>
        public static void Paint(Document doc, Page page, IPainter painter)
        {
            List<Image> onPage = doc.Images.Where(i => i.page == page.Number).ToList();
            foreach (Image image in onPage.Where(i => (i.InsertionMode & ImageInsertionMode.Behind) != 0))
                Picture(painter, image, image.Location.X, image.Location.Y);

            HeaderFooterCollection hf = page.section.HeadersAndFooters;
            bool first = page.NumberInSection == 1;
            HeaderFooter header = (first ? hf.GetItem(HeaderFooterType.FirstPageHeader) : null) ?? hf.GetItem(HeaderFooterType.Header);
            HeaderFooter footer = (first ? hf.GetItem(HeaderFooterType.FirstPageFooter) : null) ?? hf.GetItem(HeaderFooterType.Footer);
            if (header != null)
            {
                int count = header.Part.Paragraphs().Count;
                PaintPart(doc, header.Part, page, Math.Max(0, doc.MarginTop - (count + 0.5) * LineHeight(header.Part)), painter);
            }
            foreach (Line line in page.lines)
                PaintLine(doc, line.part, line.text, line.y, line.underline, painter);
            for (int i = 0; i < page.inlineImages.Count; i++)
                Picture(painter, page.inlineImages[i], page.inlinePositions[i].X, page.inlinePositions[i].Y);
            if (footer != null)
                PaintPart(doc, footer.Part, page, doc.PageHeight - doc.MarginBottom + LineHeight(footer.Part) / 2, painter);

            foreach (Image image in onPage.Where(i => (i.InsertionMode & ImageInsertionMode.Behind) == 0))
                Picture(painter, image, image.Location.X, image.Location.Y);
        }

        private static void Picture(IPainter painter, Image image, double x, double y)
        {
            using (System.Drawing.Image picture = image.Picture())
            {
                if (picture != null)
                    painter.Picture(picture, new RectangleF((float)x, (float)y, image.Size.Width * image.HorizontalScaling / 100f, image.Size.Height * image.VerticalScaling / 100f));
            }
        }

        /// <summary>Header or footer text with each page number field filled in.</summary>
        private static void PaintPart(Document doc, TextPart part, Page page, double y, IPainter painter)
        {
            foreach (Paragraph paragraph in part.Paragraphs())
            {
                int start = paragraph.Start - 1;
                string text = paragraph.Text;
                foreach (PageNumberField field in part.PageFields.Where(f => f.start >= start && f.start <= start + paragraph.Length).OrderByDescending(f => f.start))
                {
                    int number = page.section.Format.RestartPageNumbering ? field.StartNumber + page.NumberInSection - 1 : page.Number;
                    text = text.Insert(field.start - start, number.ToString());
                }
                PaintLine(doc, part, text, y, Underlined(part, start, paragraph.Length), painter);
                y += LineHeight(part);
            }
        }

        /// <summary>Text between tabs goes to the next tab stop right of the current position.</summary>
        private static void PaintLine(Document doc, TextPart part, string text, double y, bool underline, IPainter painter)
        {
            double left = doc.MarginLeft;
            double lh = LineHeight(part);
            if (part.BackColor != Color.Empty && text.Length > 0)
                painter.Fill(new RectangleF((float)left, (float)y, (float)TextWidth(text, part), (float)lh), part.BackColor);
            double x = 0;
            string[] segments = text.Split('\t');
            for (int i = 0; i < segments.Length; i++)
            {
                double w = TextWidth(segments[i], part);
                double sx = x;
                if (i > 0)
                {
                    int tab = Enumerable.Range(0, part.TabPositions.Length).Where(t => part.TabPositions[t] > x + 1)
                        .OrderBy(t => part.TabPositions[t]).DefaultIfEmpty(-1).First();
                    double stop = tab >= 0 ? part.TabPositions[tab] : (Math.Floor(x / 1134) + 1) * 1134;
                    TabType type = tab >= 0 ? part.TabTypes[tab] : TabType.LeftTab;
                    sx = type == TabType.CenterTab ? stop - w / 2 : type == TabType.RightTab ? stop - w : stop;
                    sx = Math.Max(sx, x);
                }
                if (segments[i].Length > 0) painter.Text(left + sx, y, segments[i], part);
                x = sx + w;
            }
            if (underline)
                painter.Rule(left, Math.Max(left + x, doc.PageWidth - doc.MarginRight), y + lh);
        }
    }

    /// <summary>Draws a page on a printer's or screen's Graphics.</summary>
    internal class GraphicsPainter : IPainter
    {
        private Graphics g;
        public GraphicsPainter(Graphics g)
        {
            this.g = g;
            g.PageUnit = GraphicsUnit.Point;
        }

        /// <summary>
        /// Unlike the PDF painter, this painter draws with the document's actual font name, italic
        /// and strikeout, so printed output and PDF output from this stub do not match.
        /// </summary>
        public void Text(double x, double y, string text, TextPart part)
        {
            FontStyle style = (part.Bold ? FontStyle.Bold : 0) | (part.Italic ? FontStyle.Italic : 0) | (part.Strikeout ? FontStyle.Strikeout : 0);
            using (Font font = new Font(part.FontName, part.FontSize / 20f, style))
            using (Brush brush = new SolidBrush(part.ForeColor))
                g.DrawString(text, font, brush, (float)x / 20, (float)y / 20);
        }

        public void Rule(double x1, double x2, double y)
        {
            using (Pen pen = new Pen(Color.Black, 0.5f))
                g.DrawLine(pen, (float)x1 / 20, (float)y / 20, (float)x2 / 20, (float)y / 20);
        }

        public void Picture(System.Drawing.Image picture, RectangleF r)
        {
            g.DrawImage(picture, r.X / 20, r.Y / 20, r.Width / 20, r.Height / 20);
        }

        public void Fill(RectangleF r, Color color)
        {
            using (Brush brush = new SolidBrush(color))
                g.FillRectangle(brush, r.X / 20, r.Y / 20, r.Width / 20, r.Height / 20);
        }
    }
}
