/*
 * Reads a TX4 document file, checks its header identifier and returns the bytes that follow the
 * header chain. When a page object is given, it also fills page size, margins and header/footer
 * distances in millimetres. The header's page-size word is resolved through two parallel six-entry
 * tables: glnDmPageSize holds paper codes and glptPageSize the matching sizes in twips. Problems
 * are reported by adding a message to the caller's errors list and logging it; an unknown
 * identifier returns null.
 */
using System;
using System.Collections.Generic;
using TextControl.Xml;
using log4net;
using System.IO;

namespace TextControl
{
    class TX4
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(TX4));

        #region TX4-Header
        public const int SIZEMASK_FORMAT = 1023; // Filter out channel
        public const int SIZEMASK_ORIENT = 16384;  // Landscape format
        public const int SIZEMASK_DMPAPER = 32768; // Set if above defines are device mode

        /// <summary>
        /// Paper codes in the same order as glptPageSize. A4 appears at index 0 and at index 5, so
        /// a code lookup for it always finds index 0.
        /// </summary>
        public static readonly int[] glnDmPageSize = new int[] {
            9,			// DMPAPER_A4
			11,			// DMPAPER_A5
			13,			// DMPAPER_B5
			1,			// DMPAPER_LETTER
			5,			// USLONG Paper  (14" x 8.5")
			9};			// DMPAPER_A4

        public static readonly Size[] glptPageSize = new Size[] {
            new Size(DINA4_X, DINA4_Y), // A4
            new Size(DINA5_X, DINA5_Y), // A5
            new Size(B5_X, B5_Y), // B5
            new Size(USLET_X, USLET_Y), // US Letter 8 1/2 x 11 Zoll 
            new Size(USLONG_X, USLONG_Y), // US Endlospapier 8.5"x14.0"
            new Size(DINA4_X, DINA4_Y)  // A4
		};

        public const int DINA4_X = 11906;  // Width DIN A4 in twips
        public const int DINA4_Y = 16837;  // Height DIN A4 in twips
        public const int DINA5_X = 8418;   // Width DIN A5 in twips
        public const int DINA5_Y = 11906;  // Height DIN A5 in twips
        public const int B5_X = 9978;
        public const int B5_Y = 14174;
        public const int USLET_X = 12240;
        public const int USLET_Y = 15840;
        public const int USLONG_X = 12240;
        public const int USLONG_Y = 20160;

        /// <summary>
        /// With the device-mode bit set, the low ten bits are a paper code searched in
        /// glnDmPageSize, so 32768|11 gives index 1 (A5). Without that bit, the value itself is the
        /// index if it is below 6. Any unmatched value falls back to index 0.
        /// </summary>
        private static int GetPageIndex(uint psize)
        {
            if ((psize & SIZEMASK_DMPAPER) != 0)
            {
                int pageSize = (int)(psize & SIZEMASK_FORMAT);
                for (int i = 0; i < glptPageSize.Length; i++)
                {
                    if (glnDmPageSize[i] == pageSize)
                        return i;
                }
            }
            else
            {
                if (psize < glptPageSize.Length)
                    return  (int)psize;
            }
            // nicht gefunden, Default = Index A4
            return 0;
        }

        /// <summary>
        /// Landscape counts only when the device-mode and orientation bits are both set; 16384
        /// alone still means portrait.
        /// </summary>
        private static bool GetPageOrientation(uint psize)
        {
            return (psize & (SIZEMASK_DMPAPER | SIZEMASK_ORIENT))  == 
                (SIZEMASK_DMPAPER | SIZEMASK_ORIENT);
        }

        /// <summary>
        /// With orient true and landscape flagged, width and height are swapped, so 32768|16384|11
        /// gives width 11906 and height 8418 twips.
        /// </summary>
        private static Size GetPageHeightWidth(uint psize, bool orient)
        {
            Size size = new Size();
            // Do we have any device mode flags?
            int index = GetPageIndex(psize);
          
            if (!orient || !GetPageOrientation(psize))
            {
                size.width = glptPageSize[index].width;
                size.height = glptPageSize[index].height;
            }
            else
            {
                size.width = glptPageSize[index].height;
                size.height = glptPageSize[index].width;
            }
            return size;
        }


        /// <summary>
        /// Copies everything from index to the end. An index equal to the length gives an empty
        /// array; a larger one throws.
        /// </summary>
        private static byte[] GetAfter(int index, byte[] source)
        {
            byte[] after = new byte[source.Length - index];
            Array.Copy(source, index, after, 0, after.Length);
            return after;
        }

        // gibt das Byte-Array für den eigentlichen Text zurück
        public static byte[] GetContent(Xml.Page page, string contentFileName, List<string> errors)
        {
            // Reads the whole file; a missing or unreadable file throws out of this method instead
            // of going to errors.
            byte[] content = File.ReadAllBytes(contentFileName);

            // Header einlesen
            tagFHEAD fhead = Common.Utils.ReadFromByte<tagFHEAD>(content);
            
            // keine gültige TX4-Datei
            if (fhead.wID != 26476 && fhead.wID != 29182)
            {
                string msg = string.Format("Keine gültige TX4 Datei: {0}", contentFileName);
                errors.Add(msg);
                LOGGER.Error(msg);
                return null;
            }

            if (page != null)
            {
                // Twips per millimetre, 1440 / 25.4. The A5 landscape example becomes 210.0 x
                // 148.5 mm after rounding to one decimal.
                double dtwipsmm = 56.69291338582677;
                page.size = GetPageHeightWidth(fhead.wPSize, true);
                page.size.width = Math.Round(page.size.width / dtwipsmm, 1);
                page.size.height = Math.Round(page.size.height / dtwipsmm, 1);
                page.margin = new Margin();
                page.margin.left = Math.Round(fhead.left / dtwipsmm, 1);
                page.margin.top = Math.Round(fhead.top / dtwipsmm, 1);
                page.margin.right = Math.Round(fhead.right / dtwipsmm, 1);
                page.margin.bottom = Math.Round(fhead.bottom / dtwipsmm, 1);
                page.headerFooterDistance = new HeaderFooterDistance();
                // Header and footer distances are copied from the top and bottom margins, for the
                // first page and the following pages alike.
                page.headerFooterDistance.firstPageHeaderDistance = page.margin.top;
                page.headerFooterDistance.firstPageFooterDistance = page.margin.bottom;
                page.headerFooterDistance.headerDistance = page.margin.top;
                page.headerFooterDistance.footerDistance = page.margin.bottom;
            }

            bool extended = false;

            if (fhead.wID == 29182)
            {
                LOGGER.DebugFormat("TX4 im einfachen Format: {0}", contentFileName);
            }
            else if (fhead.wID == 26476)
            {
                LOGGER.DebugFormat("TX4 im erweiterten Format: {0}", contentFileName);
                extended = true;
            }
            else
            {
                LOGGER.ErrorFormat("TX4 im unbekannten Format: {0}", contentFileName);
                string msg = string.Format("TX4 im unbekannten Format: {0}", contentFileName);
                errors.Add(msg);
                LOGGER.Error(msg);
                return null;
            }
            try
            {
                // The body starts after the main header of wSize bytes. With wDevFlags 3, a device
                // block follows, whose 16-bit length prefix is skipped too; wSize 64 and devSize
                // 100 give 166.
                int start = fhead.wSize;
                if (fhead.wDevFlags == 3)
                {
                    int devSize = BitConverter.ToUInt16(content, start);
                    start += devSize + 2; // + int16
                }
                // Extended files carry a second header followed by extra bytes, and both are
                // skipped.
                if (extended)
                {
                    tagFHEAD1 fhead1 = Common.Utils.ReadFromByte<tagFHEAD1>(content, start);
                    start += fhead1.wSize + fhead1.wExtraSize;
                }

                content = GetAfter(start, content);
            }
            catch (Exception e)
            {
                // If an offset runs past the data, the file bytes are returned with the header
                // still in place. An error is added only when the file is not empty.
                LOGGER.DebugFormat("Fehler beim Entfernen des TX4-Headers: {0}", e.Message);
                if (content != null && content.Length > 0)
                {
                    string msg = string.Format("TX4 Header in Datei {0} nicht gefunden", contentFileName);
                    errors.Add(msg);
                    LOGGER.Error(msg);
                }
            }
            return content;
        }
        #endregion
    }
}
