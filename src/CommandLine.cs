/*
 * Parses program start arguments into public option fields, which are also mapped to XML
 * attributes for serialization. The string overload splits a raw command line into tokens,
 * honouring quotes, and hands them to the array overload. That overload keeps a rebuilt copy of
 * the line in text, then matches each token against the ARG_ switches in a fixed order,
 * case-insensitively. The first matching branch wins, later duplicates overwrite earlier values,
 * and unknown switches are only logged. Calling Read again appends to text and changes only the
 * fields named by the new tokens, except input, which is always replaced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

namespace TextControl.TPEdit
{
    [Serializable]
    public class CommandLine
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(CommandLine));
 
        /// <summary>
        /// Switches ending in a colon take a value after the colon and are matched by prefix. The
        /// flag switches are matched as whole tokens, except /DELMARK and /NOERG, which are matched
        /// by prefix too.
        /// </summary>
        public static readonly string ARG_FILE = "/FILE:";
        public static readonly string ARG_DLLCMD = "/DLLCMD";
        public static readonly string ARG_LTX = "/LTX:";
        public static readonly string ARG_TITEL = "/TITEL:";
        public static readonly string ARG_NOTIFY = "/NOTIFY:";
        public static readonly string ARG_ID = "/ID:";
        public static readonly string ARG_READONLY = "/RO";
        public static readonly string ARG_LOGFONT = "/LOGFONT";
        public static readonly string ARG_ENCODING_OEM = "/OEM";
        public static readonly string ARG_ENCODING_UTF8 = "/UTF8";
        public static readonly string ARG_ENCODING_ANSI = "/ANSI";
        public static readonly string ARG_CONCAT = "/CONCAT";
        public static readonly string ARG_INDIR = "/INDIR:";
        public static readonly string ARG_INPUT = "/INPUT:";
        public static readonly string ARG_END = "/END:";
        public static readonly string ARG_WATERMARK = "/MARK:";
        public static readonly string ARG_DELETE_WATERMARK = "/DELMARK";
        public static readonly string ARG_NOERG = "/NOERG";

        /// <summary>Name des zu öffnenden Dokumentes</summary>
        [XmlAttribute(AttributeName = "FILE")]
        [DefaultValue(null)]
        public string document = null;

        /// <summary>Programmstart aus der SST 6400 Dll laufen: ungutes exit bekämpfen.</summary>
        [XmlAttribute(AttributeName = "DLLCMD")]
        [DefaultValue(false)]
        public bool dllCmd = false;

        /// <summary>Dokument-Titel</summary>
        [XmlAttribute(AttributeName = "TITEL")]
        [DefaultValue(null)]
        public string titel = null;

        /// <summary>Notify-Fenster für TPEdit</summary>
        [XmlAttribute(AttributeName = "NOTIFY")]
        [DefaultValue(-1)]
        public long notify = -1;

        /// <summary>
        /// Set by /LTX:, whose number also goes into notify.
        /// </summary>
        [XmlAttribute(AttributeName = "LTX")]
        [DefaultValue(false)]
        public bool langtext = false;

        /// <summary>
        /// Parsed from /ID: as a 64-bit integer; stays 0 when the switch is absent.
        /// </summary>
        [XmlAttribute(AttributeName = "ID")]
        [DefaultValue(0L)]
        public long notifyId = 0;

        [XmlAttribute(AttributeName = "RO")]
        [DefaultValue(false)]
        public bool readOnly = false;

        [XmlAttribute(AttributeName = "LOGFONT")]
        [DefaultValue(false)]
        public bool logfont = false;

        /// <summary>
        /// Starts as the code page of Encoding.Default. /OEM, /UTF8 and /ANSI overwrite it, and the
        /// last of them on the line wins.
        /// </summary>
        [XmlAttribute(AttributeName = "ENCODING")]
        [DefaultValue(0)]
        public int codepage = Encoding.Default.CodePage;

        /// <summary>
        /// Set by /END:n; true only when n parses to a value above zero.
        /// </summary>
        [XmlAttribute(AttributeName = "END")]
        [DefaultValue(false)]
        public bool batch = false;

        [XmlAttribute(AttributeName = "CONCAT")]
        [DefaultValue(false)]
        public bool concat = false;
 
        /// <summary>
        /// Taken verbatim from /INDIR:, with no check that the folder exists.
        /// </summary>
        [XmlAttribute(AttributeName = "INDIR")]
        public string indir = null;

        /// <summary>
        /// Collected from every /INPUT: token in order, so repeated switches add entries.
        /// </summary>
        [XmlAttribute(AttributeName = "INPUT")]
        public string[] input = null;

        [XmlAttribute(AttributeName = "NOERG")]
        [DefaultValue(false)]
        public bool noerg = false;

        /// <summary>
        /// Stays null unless /MARK: or /DELMARK is given; a later one of them replaces the earlier
        /// object.
        /// </summary>
        [XmlElement(ElementName = "Watermark")]
        public Watermark watermark = null;

        /// <summary>
        /// Rebuilt copy of all command lines read so far; excluded from XML.
        /// </summary>
        [XmlIgnore]
        public string text;

        /// <summary>
        /// Splits the raw line into tokens. Quote characters toggle a mode in which spaces are
        /// kept, and the quotes themselves are dropped, so /FILE:"C:\My Docs\x.txt" becomes the
        /// single token /FILE:C:\My Docs\x.txt.
        /// </summary>
        public void Read(string commandLine)
        {
            // Zerlegen an Leerzeichen, Anführungszeichen gruppieren, "" steht für ein einzelnes Anführungszeichen
            List<string> arguments = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            for (int pos = 0; pos < commandLine.Length; pos++)
            {
                char c = commandLine[pos];
                if (c == ' ')
                {
                    // Outside quotes a space ends the current token. Runs of spaces produce no
                    // empty tokens, because an empty builder is never added.
                    if (inQuotes)
                        current.Append(c);
                    else if (current.Length > 0)
                    {
                        arguments.Add(current.ToString());
                        current = new StringBuilder();
                    }
                }
                else if (c == '"')
                {
                    // A doubled quote adds one literal quote and skips its partner without
                    // toggling quote mode, so a ""b"" yields the tokens a and "b".
                    if (pos + 1 < commandLine.Length && commandLine[pos + 1] == '"')
                    {
                        current.Append(c);
                        pos++;
                    }
                    else
                        inQuotes = !inQuotes;
                }
                else
                    current.Append(c);
            }
            // Flushes the last token. An unclosed quote simply keeps everything after it, spaces
            // included, in that token.
            if (current.Length > 0)
                arguments.Add(current.ToString());

            Read(arguments.ToArray());
        }

        public void Read(string[] commandLineArgs)
        {
            StringBuilder strb = new StringBuilder();
            // Rebuilds a display line. Tokens containing a space are wrapped in quotes, and every
            // token is followed by a space, so the tokens /FILE:C:\My Docs\x.txt and /RO become
            // "/FILE:C:\My Docs\x.txt" /RO with a trailing space.
            foreach (string arg in commandLineArgs)
            {
                bool quotes = arg.Contains(" ");
                if (quotes) 
                    strb.Append("\"");
                strb.Append(arg);
                if (quotes)
                    strb.Append("\"");
                strb.Append(" ");
            }
            // Appends to the text from earlier calls, separated by a space, instead of replacing
            // it.
            text = (!String.IsNullOrEmpty(text) ? text + " " : "") + strb.ToString();
            LOGGER.DebugFormat("Aufruf mit Kommandozeile: {0}", strb);
            List<string> inputlist = new List<string>();
            foreach (string arg in commandLineArgs)
            {
                // Any token not starting with a slash is taken as the document name. With several
                // such tokens, or mixed with /FILE:, the last one wins.
                if (!arg.StartsWith("/"))
                {
                    this.document = arg;
                    LOGGER.DebugFormat("Starten mit Dokument: {0}", document);
                }
                else if (arg.StartsWith(ARG_FILE, true, Thread.CurrentThread.CurrentCulture))
                {
                    String filename = arg.Substring(ARG_FILE.Length);
                    this.document = filename;
                    LOGGER.DebugFormat("Dokument erkannt: {0}", document);
                }
                else if (arg.StartsWith(ARG_TITEL, true, Thread.CurrentThread.CurrentCulture))
                {
                    String titel = arg.Substring(ARG_TITEL.Length);
                    this.titel = titel;
                    LOGGER.DebugFormat("Titel erkannt: {0}", this.titel);
                }
                else if (arg.StartsWith(ARG_NOTIFY, true, Thread.CurrentThread.CurrentCulture))
                {
                    String notify = arg.Substring(ARG_NOTIFY.Length);
                    // Int64.Parse throws on an empty or non-numeric value such as a bare /NOTIFY:,
                    // which ends Read and leaves the later tokens unprocessed.
                    this.notify = Int64.Parse(notify);
                    LOGGER.DebugFormat("Notify erkannt: {0}", this.notify);
                 }
                else if (arg.StartsWith(ARG_LTX, true, Thread.CurrentThread.CurrentCulture))
                {
                    // /LTX: fills the same notify field as /NOTIFY: and also sets langtext.
                    String notify = arg.Substring(ARG_LTX.Length);
                    this.notify = Int64.Parse(notify);
                    LOGGER.DebugFormat("Notify erkannt: {0}", this.notify);
                    langtext = true;
                    LOGGER.DebugFormat("LangText erkannt");
                }
                else if (arg.StartsWith(ARG_ID, true, Thread.CurrentThread.CurrentCulture))
                {
                    String nid = arg.Substring(ARG_ID.Length);
                    this.notifyId = Int64.Parse(nid);
                    LOGGER.DebugFormat("Notify-ID erkannt: {0}", this.notifyId);
                }
                else if (arg.Equals(ARG_DLLCMD, StringComparison.CurrentCultureIgnoreCase))
                {
                    dllCmd = true;
                    LOGGER.DebugFormat("DllCmd erkannt");
                }
                else if (arg.Equals(ARG_READONLY, StringComparison.CurrentCultureIgnoreCase))
                {
                    readOnly = true;
                    LOGGER.DebugFormat("ReadOnly erkannt");
                }
                else if (arg.Equals(ARG_LOGFONT, StringComparison.CurrentCultureIgnoreCase))
                {
                    logfont = true;
                    LOGGER.DebugFormat("LogFont erkannt");
                }
                else if (arg.Equals(ARG_ENCODING_OEM, StringComparison.CurrentCultureIgnoreCase))
                {
                    // /OEM selects code page 850 through Encoding.GetEncoding.
                    codepage = Encoding.GetEncoding(850).CodePage;
                    LOGGER.DebugFormat("Encoding OEM erkannt");
                }
                else if (arg.Equals(ARG_ENCODING_UTF8, StringComparison.CurrentCultureIgnoreCase))
                {
                    codepage = Encoding.UTF8.CodePage;
                    LOGGER.DebugFormat("Encoding UTF8 erkannt");
                }
                else if (arg.Equals(ARG_ENCODING_ANSI, StringComparison.CurrentCultureIgnoreCase))
                {
                    codepage = Encoding.Default.CodePage;
                    LOGGER.DebugFormat("Encoding ANSI erkannt");
                }
                else if (arg.Equals(ARG_CONCAT, StringComparison.CurrentCultureIgnoreCase))
                {
                    concat = true;
                    LOGGER.DebugFormat("Concat erkannt");
                }
                else if (arg.StartsWith(ARG_INDIR, true, Thread.CurrentThread.CurrentCulture))
                {
                    indir = arg.Substring(ARG_INDIR.Length);
                    LOGGER.DebugFormat("Input directory erkannt: {0}", indir);
                }
                else if (arg.StartsWith(ARG_INPUT, true, Thread.CurrentThread.CurrentCulture))
                {
                    String input = arg.Substring(ARG_INPUT.Length);
                    inputlist.Add(input);
                    LOGGER.DebugFormat("Input erkannt: {0}", input);
                }
                else if (arg.StartsWith(ARG_WATERMARK, true, Thread.CurrentThread.CurrentCulture))
                {
                    String watermarkText = arg.Substring(ARG_WATERMARK.Length);

                    // Each /MARK: builds a new Watermark and discards any earlier one. The same
                    // text goes into both free-text fields.
                    watermark = new Watermark();
                    watermark.type = Watermark.Type.FreeText;
                    watermark.freeText1 = watermarkText;
                    watermark.freeTextN = watermarkText;
                    watermark.freeLikeN = true;

                    LOGGER.DebugFormat("Watermark erkannt: {0}", watermarkText);
                }
                else if (arg.StartsWith(ARG_DELETE_WATERMARK, true, Thread.CurrentThread.CurrentCulture))
                {
                    // /DELMARK leaves a watermark object of type None rather than null, which
                    // keeps it distinct from having no watermark switch at all.
                    watermark = new Watermark();
                    watermark.type = Watermark.Type.None;

                    LOGGER.DebugFormat("Watermark löschen erkannt");
                }
                else if (arg.StartsWith(ARG_END, true, Thread.CurrentThread.CurrentCulture))
                {
                    String end = arg.Substring(ARG_END.Length);
                    // /END:3 gives true; /END:0 or a negative number gives false; a non-numeric
                    // value throws.
                    batch = Int32.Parse(end) > 0;
                    LOGGER.DebugFormat("End erkannt: {0}", batch);
                }
                else if (arg.StartsWith(ARG_NOERG, true, Thread.CurrentThread.CurrentCulture))
                {
                    noerg = true;
                    LOGGER.DebugFormat("NoErg erkannt: {0}", noerg);
                }
                else
                {
                    // Unrecognised switches do not stop parsing.
                    LOGGER.DebugFormat("Ignoriere Parameter: {0}", arg);
                }
            }
            // input is replaced even when no /INPUT: token was seen, which leaves an empty array
            // rather than null.
            input = inputlist.ToArray();
        }
    }
}
