// STAND-IN for the TX Text Control component: the stand-in's file formats. The internal format
// is the whole model serialized; RTF is a subset (paragraphs, \sect, \page, MERGEFIELD and
// INCLUDEPICTURE fields); the PDF writer is a small hand-written one. Not the vendor's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace TXTextControl
{
    internal static class Formats
    {
        public static byte[] WriteInternal(Document doc)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Unlike the real component's own internal format, the internal format here is
                // this stub's whole document object graph serialized with BinaryFormatter. Only
                // this stub's ReadInternal can read it back, and data saved by the real component
                // will not load here.
                new BinaryFormatter().Serialize(stream, doc);
                return stream.ToArray();
            }
        }

        public static Document ReadInternal(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
                return (Document)new BinaryFormatter().Deserialize(stream);
        }

        /// <summary>A form feed stays in the text as a page break.</summary>
        public static Document ReadPlain(string text)
        {
            Document doc = new Document();
            doc.Sections[0].Body.Text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            return doc;
        }

        public static string WritePlain(Document doc)
        {
            StringBuilder text = new StringBuilder();
            foreach (Section s in doc.Sections)
            {
                if (s.Number > 1) text.Append(s.Format.BreakKind == SectionBreakKind.NewPage ? "\f" : "\n");
                text.Append(s.Body.Text);
            }
            return text.Replace("\n", "\r\n").ToString();
        }

        private class Group
        {
            public bool skip, field, instruction, result;
            public StringBuilder fieldInstruction;
            public int resultStart = -1;
        }

        /// <summary>
        /// Only plain text, section breaks, the \sbknone and \pgnrestart flags, one font size per
        /// section, and MERGEFIELD and INCLUDEPICTURE fields survive this reader. Character
        /// formatting, colours, tables and all other fields are dropped, whereas the real RTF
        /// import keeps them.
        /// </summary>
        public static Document ReadRtf(string rtf)
        {
            Document doc = new Document();
            Section section = doc.Sections[0];
            Stack<Group> groups = new Stack<Group>();
            Group g = new Group();
            Encoding ansi = Encoding.GetEncoding(1252);
            int ucSkip = 0;
            StringBuilder body = new StringBuilder();
            Action<string> put = t =>
            {
                if (g.instruction) g.fieldInstruction.Append(t);
                else if (!g.skip) body.Append(t);
            };
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    groups.Push(g);
                    g = new Group { skip = g.skip, instruction = g.instruction, fieldInstruction = g.fieldInstruction, resultStart = g.resultStart };
                }
                else if (c == '}')
                {
                    Group closed = g;
                    g = groups.Count > 0 ? groups.Pop() : new Group();
                    if (closed.field && closed.fieldInstruction != null)
                        AddField(doc, section, closed.fieldInstruction.ToString(), closed.resultStart < 0 ? body.Length : closed.resultStart, body.Length);
                    else if (closed.result && g.field) g.resultStart = closed.resultStart;
                }
                else if (c == '\r' || c == '\n') { }
                else if (c != '\\')
                {
                    if (ucSkip > 0) ucSkip--;
                    else put(c.ToString());
                }
                else if (i + 1 < rtf.Length && !char.IsLetter(rtf[i + 1]))
                {
                    char symbol = rtf[++i];
                    if (symbol == '\'' && i + 2 < rtf.Length)
                    {
                        string hex = rtf.Substring(i + 1, 2);
                        i += 2;
                        if (ucSkip > 0) ucSkip--;
                        else put(ansi.GetString(new[] { Convert.ToByte(hex, 16) }));
                    }
                    else if (symbol == '*') g.skip = true;
                    else if (symbol == '~') put(" ");
                    else if (symbol == '\\' || symbol == '{' || symbol == '}') put(symbol.ToString());
                }
                else
                {
                    int j = i + 1;
                    while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
                    string word = rtf.Substring(i + 1, j - i - 1);
                    int k = j;
                    if (k < rtf.Length && (rtf[k] == '-' || char.IsDigit(rtf[k]))) k++;
                    while (k < rtf.Length && char.IsDigit(rtf[k])) k++;
                    int? number = k > j ? int.Parse(rtf.Substring(j, k - j)) : (int?)null;
                    if (k < rtf.Length && rtf[k] == ' ') k++;
                    i = k - 1;
                    switch (word)
                    {
                        case "par": case "line": put("\n"); break;
                        case "tab": put("\t"); break;
                        case "page": put("\f"); break;
                        case "u": put(((char)(ushort)(short)(number ?? 0)).ToString()); ucSkip = 1; break;
                        case "ansicpg": ansi = Encoding.GetEncoding(number ?? 1252); break;
                        case "sect":
                            if (g.skip) break;
                            section.Body.Text = body.ToString();
                            body.Clear();
                            section = doc.AddSection(SectionBreakKind.NewPage);
                            break;
                        case "sbknone": section.Format.BreakKind = SectionBreakKind.Continuous; break;
                        case "pgnrestart": section.Format.RestartPageNumbering = true; break;
                        case "fs": section.Body.FontSize = (number ?? 24) * 10; break;
                        case "field": g.field = true; g.fieldInstruction = null; g.resultStart = -1; break;
                        case "fldinst": g.skip = false; g.instruction = true; g.fieldInstruction = new StringBuilder(); groups.Peek().fieldInstruction = g.fieldInstruction; break;
                        case "fldrslt": g.skip = false; g.instruction = false; g.result = true; g.resultStart = body.Length; break;
                        case "fonttbl": case "colortbl": case "stylesheet": case "info": case "pict":
                        case "header": case "footer": case "headerf": case "footerf":
                            // RTF headers and footers are skipped here, so they are lost on load;
                            // the real component imports them into its header and footer
                            // collection.
                            g.skip = true; break;
                    }
                }
            }
            section.Body.Text = body.ToString();
            return doc;
        }

        /// <summary>Splits a field instruction into words; quoted words keep their spaces.</summary>
        private static List<string> Words(string instruction)
        {
            List<string> words = new List<string>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(instruction, "\"([^\"]*)\"|(\\S+)"))
                words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return words;
        }

        private static void AddField(Document doc, Section section, string instruction, int resultStart, int resultEnd)
        {
            List<string> words = Words(instruction);
            if (words.Count == 0) return;
            string type = words[0].ToUpperInvariant();
            words.RemoveAt(0);
            if (type == "MERGEFIELD")
                section.Body.Fields.Add(new ApplicationField(section.Body, "MERGEFIELD", words.ToArray()) { start = resultStart, length = resultEnd - resultStart });
            else if (type == "INCLUDEPICTURE" && words.Count > 0)
                doc.Images.Add(new Image(words[0], doc.StartOf(section) + resultStart));
        }

        private static string Escape(string text)
        {
            StringBuilder rtf = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
                else if (c == '\n') rtf.Append("\\par\r\n");
                else if (c == '\t') rtf.Append("\\tab ");
                else if (c == '\f') rtf.Append("\\page ");
                else if (c > 127) rtf.Append("\\u").Append((int)(short)c).Append('?');
                else rtf.Append(c);
            }
            return rtf.ToString();
        }

        private static string Quote(string word) { return word.Contains(' ') || word.Length == 0 ? "\"" + word + "\"" : word; }

        public static string WriteRtf(Document doc)
        {
            // Only one font and the section settings (break kind, page number restart, font size)
            // are written, together with text, merge fields and inline pictures. Bold, colours,
            // underlines, tab stops, headers and footers in the model do not reach the RTF, unlike
            // the real RTF export.
            StringBuilder rtf = new StringBuilder("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0 ");
            rtf.Append(doc.Sections[0].Body.FontName).Append(";}}\r\n");
            foreach (Section s in doc.Sections)
            {
                if (s.Number > 1) rtf.Append("\\sect\r\n");
                rtf.Append("\\sectd");
                if (s.Format.BreakKind == SectionBreakKind.Continuous) rtf.Append("\\sbknone");
                if (s.Format.RestartPageNumbering) rtf.Append("\\pgnrestart");
                rtf.Append("\\fs").Append(s.Body.FontSize / 10).Append(' ');
                int sectionStart = doc.StartOf(s);
                string text = s.Body.Text;
                // Fields and pictures in the order of their position in the text.
                var marks = s.Body.Fields.Select(f => new { at = f.start, end = f.start + f.length, rtf = "{\\field{\\*\\fldinst MERGEFIELD " + Escape(String.Join(" ", f.Parameters.Select(Quote))) + "}{\\fldrslt " + Escape(f.Text) + "}}" })
                    .Concat(doc.Images.Where(i => i.page == 0 && !String.IsNullOrEmpty(i.FileName) && i.TextPosition >= sectionStart && i.TextPosition <= sectionStart + text.Length)
                    .Select(i => new { at = i.TextPosition - sectionStart, end = i.TextPosition - sectionStart, rtf = "{\\field{\\*\\fldinst INCLUDEPICTURE " + Escape(Quote(i.FileName)) + "}{\\fldrslt }}" }))
                    .OrderBy(m => m.at);
                int pos = 0;
                foreach (var mark in marks)
                {
                    rtf.Append(Escape(text.Substring(pos, mark.at - pos))).Append(mark.rtf);
                    pos = mark.end;
                }
                rtf.Append(Escape(text.Substring(pos)));
            }
            return rtf.Append("}\r\n").ToString();
        }

        /// <summary>One PDF page for each laid-out page, drawn with the standard fonts.</summary>
        public static void WritePdf(Document doc, string file)
        {
            List<Page> pages = Layout.Build(doc);
            PdfPainter painter = new PdfPainter(doc.PageHeight);
            List<byte[]> objects = new List<byte[]>();
            // 1 catalog, 2 page tree, 3-6 fonts; then per page: page, content, pictures
            objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(null);
            foreach (string font in PdfPainter.Fonts)
                objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /" + font + " /Encoding /WinAnsiEncoding >>"));
            List<int> pageObjects = new List<int>();
            foreach (Page page in pages)
            {
                painter.Begin();
                Layout.Paint(doc, page, painter);
                int pageNumber = objects.Count + 1;
                pageObjects.Add(pageNumber);
                objects.Add(null);
                objects.Add(Stream("", painter.content.ToArray()));
                StringBuilder xobjects = new StringBuilder();
                for (int i = 0; i < painter.pictures.Count; i++)
                {
                    Bitmap bitmap = painter.pictures[i];
                    xobjects.AppendFormat("/Im{0} {1} 0 R ", i, objects.Count + 1);
                    objects.Add(Stream(String.Format("/Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8", bitmap.Width, bitmap.Height), Rgb(bitmap)));
                    bitmap.Dispose();
                }
                objects[pageNumber - 1] = Ascii(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Contents {2} 0 R /Resources << /Font << /F0 3 0 R /F1 4 0 R /F2 5 0 R /F3 6 0 R >> /XObject << {3}>> >> >>",
                    doc.PageWidth / 20, doc.PageHeight / 20, pageNumber + 1, xobjects));
            }
            objects[1] = Ascii("<< /Type /Pages /Kids [" + String.Join(" ", pageObjects.Select(n => n + " 0 R")) + "] /Count " + pages.Count + " >>");

            using (FileStream output = new FileStream(file, FileMode.Create))
            {
                List<long> offsets = new List<long>();
                Write(output, Ascii("%PDF-1.4\n"));
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Write(output, Ascii((i + 1) + " 0 obj\n"));
                    Write(output, objects[i]);
                    Write(output, Ascii("\nendobj\n"));
                }
                long xref = output.Position;
                StringBuilder trailer = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) trailer.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
                trailer.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Write(output, Ascii(trailer.ToString()));
            }
        }

        private static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes(text); }
        private static void Write(Stream stream, byte[] data) { stream.Write(data, 0, data.Length); }

        /// <summary>A stream object, compressed with zlib (deflate with header and Adler-32).</summary>
        private static byte[] Stream(string dictionary, byte[] data)
        {
            MemoryStream zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            using (DeflateStream deflate = new DeflateStream(zlib, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            zlib.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            MemoryStream obj = new MemoryStream();
            Write(obj, Ascii("<< " + dictionary + " /Length " + zlib.Length + " /Filter /FlateDecode >>\nstream\n"));
            Write(obj, zlib.ToArray());
            Write(obj, Ascii("\nendstream"));
            return obj.ToArray();
        }

        private static byte[] Rgb(Bitmap bitmap)
        {
            Rectangle all = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData bits = bitmap.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] argb = new byte[bits.Stride * bitmap.Height];
            System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, argb, 0, argb.Length);
            bitmap.UnlockBits(bits);
            byte[] rgb = new byte[bitmap.Width * bitmap.Height * 3];
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int p = y * bits.Stride + x * 4, q = (y * bitmap.Width + x) * 3;
                    int alpha = argb[p + 3];
                    for (int c = 0; c < 3; c++)
                        rgb[q + c] = (byte)((argb[p + 2 - c] * alpha + 255 * (255 - alpha)) / 255);
                }
            return rgb;
        }
    }

    internal class PdfPainter : IPainter
    {
        public static readonly string[] Fonts = { "Helvetica", "Helvetica-Bold", "Courier", "Courier-Bold" };
        private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);
        public MemoryStream content;
        public List<Bitmap> pictures;
        private double pageHeight;

        public PdfPainter(double pageHeight) { this.pageHeight = pageHeight; }

        public void Begin()
        {
            content = new MemoryStream();
            pictures = new List<Bitmap>();
        }

        private void Put(string format, params object[] args)
        {
            byte[] data = Encoding.ASCII.GetBytes(String.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
            content.Write(data, 0, data.Length);
        }

        public void Text(double x, double y, string text, TextPart part)
        {
            // The PDF font is picked only from fixed pitch and bold, so the document's font name,
            // italic and strikeout are not shown in this PDF. The real export renders them.
            int font = (Layout.TextWidth("x", part) > part.FontSize * 0.55 ? 2 : 0) + (part.Bold ? 1 : 0);
            double size = part.FontSize / 20.0;
            Put("BT /F{0} {1:0.##} Tf {2:0.###} {3:0.###} {4:0.###} rg {5:0.##} {6:0.##} Td (", font, size,
                part.ForeColor.R / 255.0, part.ForeColor.G / 255.0, part.ForeColor.B / 255.0, x / 20, (pageHeight - y) / 20 - size);
            foreach (char c in text)
            {
                if (c == '(' || c == ')' || c == '\\') content.WriteByte((byte)'\\');
                content.Write(WinAnsi.GetBytes(new[] { c }), 0, 1);
            }
            Put(") Tj ET\n");
        }

        public void Rule(double x1, double x2, double y)
        {
            Put("0 0 0 RG 0.5 w {0:0.##} {1:0.##} m {2:0.##} {1:0.##} l S\n", x1 / 20, (pageHeight - y) / 20, x2 / 20);
        }

        public void Picture(System.Drawing.Image picture, RectangleF r)
        {
            Put("q {0:0.##} 0 0 {1:0.##} {2:0.##} {3:0.##} cm /Im{4} Do Q\n", r.Width / 20, r.Height / 20, r.X / 20, (pageHeight - r.Y - r.Height) / 20, pictures.Count);
            Bitmap bitmap = new Bitmap(Math.Max(1, picture.Width), Math.Max(1, picture.Height), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap)) g.DrawImage(picture, 0, 0, bitmap.Width, bitmap.Height);
            pictures.Add(bitmap);
        }

        public void Fill(RectangleF r, Color color)
        {
            Put("{0:0.###} {1:0.###} {2:0.###} rg {3:0.##} {4:0.##} {5:0.##} {6:0.##} re f\n", color.R / 255.0, color.G / 255.0, color.B / 255.0,
                r.X / 20, (pageHeight - r.Y - r.Height) / 20, r.Width / 20, r.Height / 20);
        }
    }
}
