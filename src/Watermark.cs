/*
 * Holds the settings of one watermark as an XML-serializable record; every public field maps to an
 * XML attribute. The type field selects which group of fields WatermarkUtils.AddWatermark reads: a
 * fixed word, free text with separate first-page and later-page strings, or image files for the
 * first and later pages. Each position combines one ImagePosition flag from each of three groups,
 * and the Horizontal, Vertical and Size constants are the masks that isolate those groups.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace TextControl.TPEdit
{
    [Serializable]
    public class Watermark
    {
        public const string DEFAULT_FONTNAME = "Arial";
        /// <summary>
        /// Point size, because System.Drawing fonts built from name, size and style are measured in
        /// points.
        /// </summary>
        public const int DEFAULT_FONTSIZE = 72;
        public const FontStyle DEFAULT_FONTSTYLE = FontStyle.Bold;
        public const int DEFAULT_FONTCOLOR = 0xD3D3D3;

        /// <summary>
        /// Mask for the horizontal group. Example: Center|Middle|Fit is 2|16|128 = 146, and 146
        /// &amp; Horizontal gives Center (2).
        /// </summary>
        public const ImagePosition Horizontal = ImagePosition.Left | ImagePosition.Center | ImagePosition.Right;
        public const ImagePosition Vertical = ImagePosition.Top | ImagePosition.Middle | ImagePosition.Bottom;
        public const ImagePosition Size = ImagePosition.Original | ImagePosition.Fit | ImagePosition.Stretch;

        /// <summary>
        /// None makes AddWatermark return without changing the document. DefaultValue lets
        /// XmlSerializer leave the attribute out when the value is None.
        /// </summary>
        [XmlAttribute(AttributeName="Typ")]
        [System.ComponentModel.DefaultValue(Type.None)]
        public Type type = Type.None;
        //
        // Text-Wasserzeichen
        //
        [XmlAttribute(AttributeName="Text")]
        public ImageText textText = ImageText.Draft;
        /// <summary>
        /// One position shared by page 1 and all later pages for the fixed-word watermark.
        /// </summary>
        [XmlAttribute(AttributeName = "TextPosN")]
        public ImagePosition textPosN = ImagePosition.Center | ImagePosition.Middle | ImagePosition.Fit;
        [XmlAttribute(AttributeName = "TextFontName")]
        public string textFontName = "Arial Black";
        [XmlAttribute(AttributeName = "TextFontSize")]
        public float textFontSize = DEFAULT_FONTSIZE;
        [XmlAttribute(AttributeName = "TextFontStyle")]
        public FontStyle textFontStyle = DEFAULT_FONTSTYLE;
        /// <summary>
        /// Packed ARGB integer, which AddWatermark turns back into a colour with Color.FromArgb.
        /// </summary>
        [XmlAttribute(AttributeName = "TextFontColor")]
        public int textFontColor = Color.LightGray.ToArgb();
        //
        // Freitext-Wasserzeichen
        //
        [XmlAttribute(AttributeName = "Freitext1")]
        public string freeText1;
        /// <summary>
        /// Text for pages after the first. When freeLikeN is true it is also used on page 1, and
        /// freeText1 and freePos1 are ignored.
        /// </summary>
        [XmlAttribute(AttributeName = "FreitextN")]
        public string freeTextN;
        [XmlAttribute(AttributeName = "FreeLikeN")]
        public Boolean freeLikeN = true;
        [XmlAttribute(AttributeName = "FreePos1")]
        public ImagePosition freePos1 = ImagePosition.Center | ImagePosition.Middle | ImagePosition.Fit;
        [XmlAttribute(AttributeName="FreePosN")]
        public ImagePosition freePosN = ImagePosition.Center | ImagePosition.Middle | ImagePosition.Fit;
        [XmlAttribute(AttributeName="FreeFontName")]
        public string freeFontName = "Arial Black";
        [XmlAttribute(AttributeName = "FreeFontSize")]
        public float freeFontSize = DEFAULT_FONTSIZE;
        [XmlAttribute(AttributeName = "FreeFontStyle")]
        public FontStyle freeFontStyle = DEFAULT_FONTSTYLE;
        [XmlAttribute(AttributeName = "FreeFontColor")]
        public int freeFontColor = Color.LightGray.ToArgb();
        //
        // Custom-Wasserzeichen
        //
        [XmlAttribute(AttributeName = "LikeN")]
        public Boolean image1LikeN = true;
        /// <summary>
        /// imagePos1 and imageFile1 are read only when image1LikeN is false. Otherwise page 1
        /// reuses imageFileN and imagePosN.
        /// </summary>
        [XmlAttribute(AttributeName = "Pos1")]
        public ImagePosition imagePos1 = ImagePosition.Center | ImagePosition.Middle | ImagePosition.Original;
        [XmlAttribute(AttributeName = "PosN")]
        public ImagePosition imagePosN = ImagePosition.Center | ImagePosition.Middle | ImagePosition.Original;
        /// <summary>
        /// File paths loaded as bitmaps. A path that does not exist adds a message to the caller's
        /// error list, and that page gets no image.
        /// </summary>
        [XmlAttribute(AttributeName = "File1")]
        public string imageFile1 = null;
        [XmlAttribute(AttributeName = "FileN")]
        public string imageFileN = null;

        /// <summary>
        /// Each member is a distinct bit, so one value per group can be combined. Empty lies
        /// outside all three masks.
        /// </summary>
        [Flags]
        public enum ImagePosition
        {
            Left = 1, Center = 2, Right = 4,
            Top = 8, Middle = 16, Bottom = 32,
            Original = 64, Fit = 128, Stretch = 256,
            Empty = 4096
        }
        /// <summary>
        /// Chooses which fixed German word AddWatermark renders.
        /// </summary>
        public enum ImageText
        {
            Draft, Copy, Secret
        }
        public enum Type
        {
            None, Text, FreeText, Custom
        }
    }
}
