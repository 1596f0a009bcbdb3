/*
 * Checks the rules the jobs depend on, using the program's real types. The tests cover CSV
 * round-trips, reconciling supplement rows with an RTF letter's merge fields, reading a hand-built
 * TX4 header, persisting local settings, and reading a numeric config parameter with a fallback.
 * Each test builds its files in a fresh temp folder from Setup. Where the program is needed, a
 * test gets a RuntimeConfig and a loaded DataModel through Setup, so loading comes before
 * Process(DataModel.SAVE).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TextControl.Common;
using TextControl.CSV;
using TextControl.Xml;
using TXTextControl;
using Xunit;

namespace TextControl.TPEdit.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Returns every record in file order; ToList gives each record a list of its own before
        /// the next ReadNextRecord call.
        /// </summary>
        private static List<List<string>> ReadCsv(string file)
        {
            List<List<string>> records = new List<List<string>>();
            using (CsvReader reader = new CsvReader(file))
            {
                while (reader.ReadNextRecord())
                    records.Add(reader.Fields.ToList());
            }
            return records;
        }

        [Fact]
        public void CsvReadsBackWhatItWrote()
        {
            string file = Path.Combine(Setup.Folder(), "t.CSV");
            // A semicolon, embedded quotes, a CRLF line break and an empty value must survive
            // quoting unchanged. The following record shows that the multi-line value does not
            // split the first record in two.
            List<string> tricky = new List<string> { "a;b", "er sagte \"ja\"", "zwei\r\nZeilen", "", "schlicht" };
            using (CsvWriter writer = new CsvWriter(file))
            {
                writer.WriteRecord(tricky);
                writer.WriteRecord(new List<string> { "x", "y" });
            }

            Assert.Equal(new[] { tricky, new List<string> { "x", "y" } }, ReadCsv(file));
        }

        [Fact]
        public void SupplementsAreTruncatedReconciledWithTheFieldsAndWrittenBack()
        {
            string folder = Setup.Folder();
            string input = Path.Combine(folder, "brief.rtf");
            File.WriteAllText(input, @"{\rtf1\ansi {\field{\*\fldinst MERGEFIELD Anrede \\b ""Sehr geehrte "" \\f "",""}{\fldrslt Frau Meier}} und {\field{\*\fldinst MERGEFIELD Betrag}{\fldrslt 12,50}}\par}");
            // One character over the 80 that TPEdit.xml gives MergeField.textBefore.maxLength, so
            // loading has to shorten it.
            string tooLong = new string('x', 81);
            using (CsvWriter writer = new CsvWriter(Path.Combine(folder, "brief.CSV")))
            {
                writer.WriteRecord(new List<string> { "Anrede", tooLong, "alt", tooLong, "1" });
                // A row for a field the letter does not contain.
                writer.WriteRecord(new List<string> { "Entfallen", "", "weg", "", "0" });
            }
            RuntimeConfig runtime = Setup.Runtime("/FILE:" + input, "/LTX:0");
            DataModel model = Setup.Load(runtime, DataModel.LOAD);

            // Exactly one message is expected, even though two columns hold the overlong text.
            Assert.Equal(new[] { "Eine Textergänzung wurde auf die zulässige Größe begrenzt." }, model.Errors);
            model.Process(DataModel.SAVE);

            Assert.Empty(model.Errors);
            // The saved file follows the document, not the old CSV. Anrede takes its before and
            // after texts from the \b and \f switches and its result Frau Meier, Betrag gains a
            // row with empty supplements, and the Entfallen row is dropped.
            Assert.Equal(new[] {
                new List<string> { "Anrede", "Sehr geehrte ", "Frau Meier", ",", "1" },
                new List<string> { "Betrag", "", "12,50", "", "0" } }, ReadCsv(Path.Combine(folder, "brief.CSV")));
        }

        [Fact]
        public void Tx4HeaderGivesPageInMillimetresAndTheText()
        {
            string folder = Setup.Folder();
            string file = Path.Combine(folder, "alt.tx4");
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            // extended format, A5 landscape as device paper, margins 1134 twips, a device block
            foreach (ushort word in new ushort[] { 26476, 16, 32768 | 16384 | 11, 1134, 567, 1134, 567, 3, 4, 0, 0, 4, 2, 0 })
                writer.Write(word);
            writer.Write(Encoding.UTF8.GetBytes("Hallo TX4"));
            File.WriteAllBytes(file, data.ToArray());
            ServerTextControl textControl = new ServerTextControl();
            textControl.Create();
            List<string> errors = new List<string>();

            Assert.True(TextControlUtils.LoadFromFile(textControl, file, 65001, null, null, errors, new List<string>()));
            Assert.Empty(errors);
            textControl.PageUnit = MeasuringUnit.Millimeter;
            // At 1440 twips and 25.4 mm per inch, 1134 twips are 20.0 mm and 567 twips are 10.0
            // mm. Rounding to one decimal absorbs conversion noise.
            Assert.Equal(new[] { 210.0, 148.5, 20.0, 10.0 }, new[] { textControl.PageSize.Width, textControl.PageSize.Height, textControl.PageMargins.Left, textControl.PageMargins.Top }.Select(v => Math.Round(v, 1)));
            textControl.SelectAll();
            Assert.Equal("Hallo TX4", textControl.Selection.Text);

            // Four arbitrary bytes are not a valid TX4 file. The reused errors list, still empty
            // after the first load, must then hold exactly this message with the path.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
            Assert.False(TextControlUtils.LoadFromFile(textControl, file, 65001, null, null, errors, new List<string>()));
            Assert.Equal(new[] { "Keine gültige TX4 Datei: " + file }, errors);
        }

        [Fact]
        public void SettingsAreKeptAcrossSaveAndLoad()
        {
            // Points the settings store at an empty temp folder, so the first Load finds no saved
            // parameters.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Setup.Folder());
            LocalSettings settings = LocalSettings.Load("TPEdit");
            Assert.Null(settings.GetParameter("Druck.Kopf.Links"));
            settings.SetBoolParameter("Druck.KopfFuss", false);
            settings.SetParameter("Druck.Kopf.Links", "${Pfad}");
            settings.fixedFont = new Font { fontName = "Courier New", fontSize = 9 };
            settings.Save();

            LocalSettings loaded = LocalSettings.Load("TPEdit");
            // A missing key would yield the default true, so false proves that the stored value
            // was read back.
            Assert.False(loaded.GetBoolParameter("Druck.KopfFuss", true));
            Assert.Equal("${Pfad}", loaded.GetParameter("Druck.Kopf.Links", ""));
            Assert.Equal("Courier New", loaded.fixedFont.fontName);
        }

        [Fact]
        public void LongParameterFallsBackToItsDefault()
        {
            Config.Config config = Setup.Runtime().config;
            // 80 comes from TPEdit.xml, while an unknown key returns the given default -1.
            Assert.Equal(80, config.GetLongParameter("MergeField.textBefore.maxLength", -1));
            Assert.Equal(-1, config.GetLongParameter("MergeField.unbekannt", -1));
        }
    }
}
