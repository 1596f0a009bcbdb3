/*
 * End-to-end tests that each run one job and check its visible result: loading, saving,
 * concatenating, watermarking, PDF export, printing, a whole batch run, reading the command line,
 * and a missing input. Most tests build a RuntimeConfig from command-line style switches with
 * Setup.Runtime. They load a DataModel with job flags, then call Process with further flags.
 * Results are checked in the files written, in the ServerTextControl document, or in model.Errors.
 * Two tests leave the process: printing waits for a PDF in the user's PDF folder and reads it with
 * pdftotext, and the batch test starts TPEdit.exe under mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TextControl.External;
using TXTextControl;
using Xunit;

namespace TextControl.TPEdit.Tests
{
    /// <summary>One test a job, through DataModel or the main window as the program joins them.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadsOemTextAndSavesItInAnotherCodepage()
        {
            string folder = Setup.Folder();
            string input = Path.Combine(folder, "brief.txt");
            // Code pages 850 and 1252 encode the umlauts and ß as different bytes. The final byte
            // comparison therefore passes only if the text was decoded as OEM on load and encoded
            // as 1252 on save. The \r\n must come through both steps unchanged.
            File.WriteAllBytes(input, Encoding.GetEncoding(850).GetBytes("Grüße\r\nÄrger"));
            RuntimeConfig runtime = Setup.Runtime("/FILE:" + input, "/OEM");
            DataModel model = Setup.Load(runtime, DataModel.LOAD);

            Control control = model.GetControl(input);
            string output = Path.Combine(folder, "brief-ansi.txt");
            // Before SAVE, both the model's name for the control and the control's own filename
            // are set to the new path, and the control's codepage is set to 1252.
            model.ChangeControlName(control, output);
            model.CurrentControlName = control.filename = output;
            control.codepage = 1252;
            model.Process(DataModel.SAVE);

            Assert.Empty(model.Errors);
            Assert.Equal(Encoding.GetEncoding(1252).GetBytes("Grüße\r\nÄrger"), File.ReadAllBytes(output));
        }

        [Fact]
        public void ConcatenatesInputsWithTheirSectionBreaks()
        {
            string folder = Setup.Folder();
            File.WriteAllText(Path.Combine(folder, "a.rtf"), @"{\rtf1\ansi Teil A1\par\sect\sectd\sbknone Teil A2\par}");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "Teil B");
            RuntimeConfig runtime = Setup.Runtime("/FILE:" + Path.Combine(folder, "alle.txt"), "/CONCAT", "/INDIR:" + folder, "/INPUT:a.rtf", "/INPUT:b.txt");
            DataModel model = Setup.Load(runtime, DataModel.CONCAT);

            ServerTextControl document = Setup.Document(model);
            Assert.Empty(model.Errors);
            // The \sbknone after \sect makes the RTF's second section continuous. The first
            // section and the appended text file each start on a new page. That gives three
            // sections and two pages, since the continuous one stays on page 1.
            Assert.Equal(new[] { SectionBreakKind.NewPage, SectionBreakKind.Continuous, SectionBreakKind.NewPage },
                document.Sections.Cast<Section>().Select(s => s.Format.BreakKind).ToArray());
            document.SelectAll();
            // Each \par ends with '\n', and each section end adds another '\n'. So "Teil A1" plus
            // its \par, plus its section end, gives "Teil A1\n\n" before "Teil A2".
            Assert.Equal("Teil A1\n\nTeil A2\n\nTeil B", document.Selection.Text);
            Assert.Equal(2, document.Pages);
        }

        [Fact]
        public void AddsAndRemovesTheWatermark()
        {
            string folder = Setup.Folder();
            string input = Path.Combine(folder, "lang.txt");
            File.WriteAllText(input, String.Join("\n", Enumerable.Range(1, 120).Select(i => "Zeile " + i)));
            DataModel model = Setup.Load(Setup.Runtime("/FILE:" + input, "/MARK:ENTWURF"), DataModel.LOAD | DataModel.WATERMARK);

            ServerTextControl document = Setup.Document(model);
            List<TXTextControl.Image> marks = document.Images.Cast<TXTextControl.Image>().Where(i => i.Name == WatermarkUtils.NAME_WATERMARK).ToList();
            // The document must have one watermark image per page. The 120-line input makes sure
            // there is more than one page, so the per-page placement is really tested.
            Assert.Equal(document.Pages, marks.Count);
            Assert.True(document.Pages > 1);
            // Centred on the page at its computed scaling.
            TXTextControl.Image mark = marks[0];
            // The centre's X value is Location.X plus half the scaled width. The scaled width is
            // Size.Width × HorizontalScaling / 100, and halving it gives / 200. The centre must
            // lie within 1 % of the middle of the page width.
            Assert.InRange(mark.Location.X + mark.Size.Width * mark.HorizontalScaling / 200.0, document.PageSize.Width * 0.49, document.PageSize.Width * 0.51);

            // Removal runs on the model that is already loaded, with a new runtime config carrying
            // /DELMARK and only the WATERMARK flag.
            model.RuntimeConfig = Setup.Runtime("/FILE:" + input, "/DELMARK");
            model.Process(DataModel.WATERMARK);
            Assert.False(WatermarkUtils.ContainsWatermark(Setup.Document(model)));
        }

        [Fact]
        public void MakesPdfWithPlaceholderForMissingPicture()
        {
            string folder = Setup.Folder();
            string input = Path.Combine(folder, "bild.rtf");
            // INCLUDEPICTURE names a file that is not in the folder, so the export still has to
            // draw a picture in its place.
            File.WriteAllText(input, @"{\rtf1\ansi Vorher\par{\field{\*\fldinst INCLUDEPICTURE ""fehlt.png""}{\fldrslt }}\par Nachher\par}");
            DataModel model = Setup.Load(Setup.Runtime("/FILE:" + input), DataModel.LOAD);
            model.ExportPath = Path.Combine(folder, "bild.pdf");
            model.Process(DataModel.PDFEXPORT);

            Assert.Empty(model.Errors);
            // Code page 28591 maps every byte to exactly one char. Binary stream data therefore
            // survives the string round trip, and string offsets equal byte offsets.
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(model.ExportPath));
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/Subtype /Image", pdf);
            Assert.Contains("/Im0 Do", Encoding.ASCII.GetString(Inflate(pdf)));
        }

        private static byte[] Inflate(string pdf)
        {
            // Finds the first stream after the first "/Type /Page " object and skips the 7
            // characters of "stream\n". The 2 bytes skipped after that are the zlib header, which
            // DeflateStream does not read.
            int start = pdf.IndexOf("stream\n", pdf.IndexOf("/Type /Page ")) + 7;
            byte[] data = Encoding.GetEncoding(28591).GetBytes(pdf.Substring(start + 2));
            using (var inflate = new System.IO.Compression.DeflateStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress))
            using (var result = new MemoryStream())
            {
                // The data runs on past the stream's end into the rest of the file. Decoding that
                // tail throws InvalidDataException, which is ignored, and the bytes inflated so
                // far are returned.
                try { inflate.CopyTo(result); } catch (InvalidDataException) { }
                return result.ToArray();
            }
        }

        [Fact]
        public void PrintsWithHeaderAndFooterToTheDefaultQueue()
        {
            string pdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
            // Any PDF written from one second before this moment onward counts as the printout.
            DateTime before = DateTime.Now;
            string folder = Setup.Folder();
            string input = Path.Combine(folder, "druck.txt");
            File.WriteAllText(input, "Gedruckter Text");
            RuntimeConfig runtime = Setup.Runtime("/FILE:" + input);
            DataModel model = Setup.Load(runtime, DataModel.LOAD);

            ServerTextControl document = Setup.Document(model);
            model.CreateHeaderFooter(document, model.GetControl(input));
            Section section = document.Sections[1];
            Assert.Equal("\tdruck.txt\t", section.HeadersAndFooters.GetItem(HeaderFooterType.Header).Paragraphs.First().Text);
            // The footer's plain text has two spaces between "Seite" and "von" because the page
            // number field adds no characters to the part. The printed PDF checked below has to
            // show "Seite 1 von 1".
            Assert.EndsWith("\t\tSeite  von 1", section.HeadersAndFooters.GetItem(HeaderFooterType.Footer).Paragraphs.Last().Text);

            model.Process(DataModel.PRINT | DataModel.HEADER);
            Assert.Empty(model.Errors);
            string printed = null;
            // Polls up to 60 times at 500 ms intervals, so the test waits at most about 30 seconds
            // for the print queue to produce the file.
            for (int i = 0; i < 60 && printed == null; i++)
            {
                Thread.Sleep(500);
                printed = Directory.Exists(pdfFolder) ? Directory.GetFiles(pdfFolder, "*.pdf").FirstOrDefault(f => File.GetLastWriteTime(f) >= before.AddSeconds(-1)) : null;
            }
            Assert.NotNull(printed);
            Process text = Process.Start(new ProcessStartInfo("pdftotext", "\"" + printed + "\" -") { RedirectStandardOutput = true, UseShellExecute = false });
            string content = text.StandardOutput.ReadToEnd();
            Assert.Contains("druck.txt", content);
            Assert.Contains("Seite 1 von 1", content);
        }

        [Fact]
        public void BatchRunSavesAndEnds()
        {
            string folder = Setup.Folder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "Eins");
            File.WriteAllText(Path.Combine(folder, "b.rtf"), @"{\rtf1\ansi Zwei {\field{\*\fldinst MERGEFIELD Name}{\fldrslt Meier}}}");
            string output = Path.Combine(folder, "ergebnis.txt");
            // The program itself, on a first start with no saved settings.
            ProcessStartInfo start = new ProcessStartInfo("mono", String.Join(" ", new[] { "TPEdit.exe", "/FILE:" + output, "/CONCAT", "/INDIR:" + folder, "/INPUT:a.txt", "/INPUT:b.rtf", "/LTX:0", "/END:1", "/UTF8" }.Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Settings are looked up under this separate folder, so none from an earlier run are
            // found.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Setup.Folder();
            using (Process program = Process.Start(start))
            {
                // The program is killed after 60 seconds so the test cannot hang. The reads below
                // then fail if the output was never written.
                if (!program.WaitForExit(60000))
                    program.Kill();
            }

            // The two inputs are joined with a form feed. The RTF merge field contributes its
            // result text "Meier", and its name and result also appear in the CSV file written
            // beside the output.
            Assert.Equal("Eins\fZwei Meier", File.ReadAllText(output));
            Assert.Equal("Name;;Meier;;0", File.ReadAllText(Path.Combine(folder, "ergebnis.CSV")).TrimEnd());
        }

        [Fact]
        public void ReadsBothCommandLinesWhenStartedWithDllCmd()
        {
            // The second command line comes from this environment variable. Its /TITEL value is
            // quoted and holds doubled quotes, which must come out as single ones.
            Environment.SetEnvironmentVariable(TP20.VARIABLE, "/TITEL:\"Brief an \"\"Meier\"\"\" /RO /MARK:KOPIE");
            CommandLine commandLine = new CommandLine();

            commandLine.Read(new[] { "/FILE:C:\\Daten\\brief.txt", "/DLLCMD", "/TITEL:Alt" });
            // Reading the second line after the first lets its /TITEL replace "Alt". The /FILE
            // from the first line is kept, since the second line has none.
            if (commandLine.dllCmd)
                commandLine.Read(TP20.KPD_LoadCmdLine(true));

            Assert.Equal("C:\\Daten\\brief.txt", commandLine.document);
            Assert.Equal("Brief an \"Meier\"", commandLine.titel);
            Assert.True(commandLine.readOnly);
            Assert.Equal("KOPIE", commandLine.watermark.freeTextN);
            // A second call with false gives an empty string.
            Assert.Equal("", TP20.KPD_LoadCmdLine(false));
        }

        [Fact]
        public void MissingInputGivesItsErrorAndNoDocument()
        {
            string missing = Path.Combine(Setup.Folder(), "fehlt.txt");
            DataModel model = Setup.Load(Setup.Runtime("/FILE:" + missing), DataModel.LOAD | DataModel.SAVE);

            // A missing input must give exactly this one error, leave no current control, and the
            // SAVE flag must not create the file at the missing path.
            Assert.Equal(new[] { "Datei nicht gefunden: " + missing }, model.Errors);
            Assert.Null(model.CurrentControlName);
            Assert.False(File.Exists(missing));
        }
    }
}
