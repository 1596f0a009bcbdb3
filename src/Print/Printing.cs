/*
 * Prints a range of pages from a ServerTextControl through a System.Drawing PrintDocument. The
 * constructor derives the orientation from the document's page size and records the original left
 * and right margins. Print clamps the requested range and starts the print job. PrintDocument then
 * raises QueryPageSettings before each PrintPage: the first reports progress, and the second
 * renders one page and advances the shared page counter. Progress and cancellation go through
 * replaceable adapters, which must be assigned before Print. GetPaperSource maps a numeric string
 * to one of the printer's paper sources.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using log4net;
using TXTextControl;
using TextControl.TPEdit;

namespace TextControl.TPEdit.Print
{
    /// <summary>
    /// Druckfunktionen..
    /// </summary>
    internal class Printing
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(Printing));

        private TXTextControl.ServerTextControl textControl;
        private System.Drawing.Printing.PrinterSettings printerSettings;
        /// <summary>
        /// Next document page to render (1-based). Print sets it to FromPage, PrintPage advances it
        /// after each page, and QueryPageSettings derives the progress offset from it.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// True when the document page is wider than it is tall. It is applied both to the
        /// printer's default settings and to every page's own settings.
        /// </summary>
        private bool landscape = false;


        /// <summary>
        /// Captured once at construction so the duplex swap in PrintPage always starts from the
        /// original values, not from the control's already swapped margins.
        /// </summary>
        private double marginLeft = 0;
        private double marginRight = 0;

        /// <summary>
        /// Replaced with no-op implementations in the constructor, so they are non-null unless a
        /// caller assigns null through the properties.
        /// </summary>
        private IStatusAdapter statusAdapter = null;
        private ICancellation cancellation = null;

        /// <summary>
        /// Konstruktor 
        /// </summary>
        /// <param name="textControl"></param>
        /// <param name="printerSettings"></param>
        public Printing(TXTextControl.ServerTextControl textControl, System.Drawing.Printing.PrinterSettings printerSettings)
        {
            this.textControl = textControl;
            this.printerSettings = printerSettings;

            // Example: a 827 × 1169 page gives false (portrait), and 1169 × 827 gives true. Equal
            // sides count as portrait.
            this.landscape = this.textControl.PageSize.Height < this.textControl.PageSize.Width;

            // This changes the caller's PrinterSettings object, because only the reference was
            // stored.
            this.printerSettings.DefaultPageSettings.Landscape = this.landscape;
           
            this.marginLeft = textControl.PageMargins.Left;
            this.marginRight = textControl.PageMargins.Right;

            this.cancellation = new NoCancellation();
            this.statusAdapter = new NoStatusAdapter();
        }

        /// <summary>
        /// QueryPageSettings calls printProgress on this once per page, so it has to be set before
        /// Print is called.
        /// </summary>
        public IStatusAdapter StatusAdapter
        {
            set
            {
                this.statusAdapter = value;
            }
            get
            {
                return this.statusAdapter;
            }
        }

        /// <summary>
        /// Polled after each rendered page. Once it reports a pending cancellation, no further page
        /// is requested.
        /// </summary>
        public ICancellation Cancellation
        {
            set
            {
                this.cancellation = value;
            }
            get
            {
                return this.cancellation;
            }
        }

        /// <summary>
        /// Pruefe PrinterSettings auf Plausibilitaet 
        /// </summary>
        public void Print()
        {
            // FromPage of 0 or less becomes 1. ToPage of 0 or beyond the page count becomes the
            // page count. Example: a 12-page document with FromPage 0 and ToPage 50 prints pages 1
            // to 12.
            if (printerSettings.FromPage <= 0)
                printerSettings.FromPage = 1;
            if (printerSettings.ToPage == 0 || printerSettings.ToPage > this.textControl.Pages)
                printerSettings.ToPage = this.textControl.Pages;

            this.page = printerSettings.FromPage;
            // A range that is still reversed prints nothing. Example: FromPage 5 on a 3-page
            // document caps ToPage at 3, so 5 > 3.
            if (printerSettings.FromPage <= printerSettings.ToPage)
            {
                PrintDocument printDocument = new PrintDocument();
                printDocument.PrinterSettings = this.printerSettings;
                printDocument.PrintPage += new PrintPageEventHandler(this.PrintPage);
                printDocument.QueryPageSettings += new QueryPageSettingsEventHandler(this.QueryPageSettings);
                LOGGER.DebugFormat("Drucke Seite {1} bis {2} auf {0}",
                                   printerSettings.PrinterName, printerSettings.FromPage, printerSettings.ToPage);
                printDocument.Print();
            }
        }

        /// <summary>
        /// pg is the zero-based offset into the range, and the percentage uses integer division.
        /// Example: FromPage 3, ToPage 6, page 4 gives pg 1 and 2*100/4 = 50. The label "Seite 2"
        /// counts within the range, not the document page number.
        /// </summary>
        private void QueryPageSettings(object sender, QueryPageSettingsEventArgs args)
        {
            int pg = page - printerSettings.FromPage;            
            statusAdapter.printProgress((pg + 1) * 100 / (printerSettings.ToPage - printerSettings.FromPage + 1),
                                        "Drucken Seite " + (pg + 1).ToString());
        }

        /// <summary>
        /// Je nach Druckermodus abgleich zwischen linker und rechter Balustrade..
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void PrintPage(object sender, PrintPageEventArgs args)
        {
            // In duplex mode the margins are swapped on odd offsets (pg 1, 3, …) and restored on
            // even ones. The offset is counted from FromPage, so the first printed page always
            // gets the original margins, whatever its document number.
            int pg = page - printerSettings.FromPage;
            
            if (printerSettings.Duplex != System.Drawing.Printing.Duplex.Simplex)
            {                
                this.textControl.PageMargins.Left = (pg % 2 == 1) ? this.marginRight : this.marginLeft;
                this.textControl.PageMargins.Right = (pg % 2 == 1) ? marginLeft : marginRight;
            }

            LOGGER.DebugFormat("Seite {0} drucken ({1}/{2})", this.page, 
                               this.textControl.PageMargins.Left, this.textControl.PageMargins.Right);

            // The event carries its own PageSettings, so the orientation is set here again for
            // every page.
            args.PageSettings.Landscape = this.landscape;

            this.textControl.Print(this.page, args);
            // The counter advances only after rendering, so the next QueryPageSettings reports the
            // following page.
            this.page++;
            // Another page is requested only while there is no pending cancellation and the next
            // page is within ToPage and within the control's current page count.
            args.HasMorePages = (false == cancellation.IsCancellationPending()) &&
                                (page <= this.printerSettings.ToPage) && !(this.page > this.textControl.Pages);
        }

        /// <summary>
        /// Parses the string as a RawKind number and returns the first matching paper source of
        /// this printer. Null, empty or non-numeric input returns null silently. A number with no
        /// match also returns null but logs a warning.
        /// </summary>
        private PaperSource GetPaperSource(String source)
        {
            PaperSource sourcePS = null;
            if (!String.IsNullOrEmpty(source))
            {
                int rawKind = 0;
                if (int.TryParse(source, out rawKind))
                {
                    foreach (PaperSource ps in printerSettings.PaperSources)
                    {
                        if (ps.RawKind == rawKind)
                        {
                            sourcePS = ps;
                            break;
                        }
                    }
                    if (sourcePS == null)
                    {
                        LOGGER.WarnFormat("Unbekannter Schacht {0} für Drucker {1}", rawKind, printerSettings.PrinterName);
                    }
                }
            }
            return sourcePS;
        }
    }
}
