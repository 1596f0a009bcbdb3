/*
 * Adds, detects and removes watermark images in a text control's document. AddWatermark turns a
 * Watermark setting into up to two System.Drawing images, one for page 1 and one for later pages.
 * Text is rendered into a rotated metafile by CreateMetafile, while custom watermarks load image
 * files. For each page it inserts a copy behind the text and scales and offsets it according to
 * the position flags. Every inserted image carries the name NAME_WATERMARK, which is how
 * DeleteWatermark and ContainsWatermark find it again. The control overloads only fetch pages and
 * images and delegate. Missing files and fonts are reported by appending messages to the caller's
 * errors list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using log4net;
using TXTextControl;
using Image = System.Drawing.Image;

namespace TextControl.TPEdit
{
    internal class WatermarkUtils
    {
        /// <summary>
        /// Name set on every inserted watermark image. Deletion and detection match it by exact,
        /// case-sensitive equality, so images with any other name are never touched.
        /// </summary>
        public const String NAME_WATERMARK = "__WASSERZEICHEN__";
        public const String RESOURCE_COPY = "TextControl.TPREdit.Kopie.emf";
        public const String RESOURCE_DRAFT = "TextControl.TPREdit.Entwurf.emf";
        public const String RESOURCE_SECRET = "TextControl.TPREdit.Vertraulich.emf";

        /// <summary>
        /// Angle in degrees, clockwise with the GDI+ y axis pointing down. So 315 tilts the text 45
        /// degrees counter-clockwise, and it runs from lower left to upper right.
        /// </summary>
        public const float FREETEXT_ROTATION = 315f;

        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(WatermarkUtils));        

        /// <summary>
        /// Passes start page 1, so every page of the control's document is watermarked.
        /// </summary>
        public static void AddWatermark(Watermark watermark, TXTextControl.ServerTextControl textControl, List<String> errors)
        {
            PageCollection pages = textControl.GetPages();
            ImageCollection images = textControl.Images;
            AddWatermark(watermark, pages, 1, images, errors);
        }

        public static void AddWatermark(Watermark watermark, TXTextControl.TextControl textControl, List<String> errors)
        {
            PageCollection pages = textControl.GetPages();
            ImageCollection images = textControl.Images;
            AddWatermark(watermark, pages, 1, images, errors);
        }

        /// <summary>
        /// Only pages numbered startPage or higher get an image. Page 1 therefore receives image1
        /// only when startPage is 1 or less. A null watermark or Type.None leaves the document
        /// unchanged.
        /// </summary>
        public static void AddWatermark(Watermark watermark, PageCollection pages, int startPage, 
                                        ImageCollection images, List<String> errors)
        {
            if (watermark != null && watermark.type != Watermark.Type.None)
            {
                Image image1 = null;
                Image imageN = null;

                // Fallback positions for when a setting supplies no position. psel holds the
                // position of the image being placed on the current page.
                Watermark.ImagePosition ipos1 = Watermark.ImagePosition.Left | 
                                                Watermark.ImagePosition.Top | 
                                                Watermark.ImagePosition.Original;
                Watermark.ImagePosition iposn = Watermark.ImagePosition.Left | 
                                                Watermark.ImagePosition.Top | 
                                                Watermark.ImagePosition.Original;
                Watermark.ImagePosition psel  = Watermark.ImagePosition.Left | 
                                                Watermark.ImagePosition.Top | 
                                                Watermark.ImagePosition.Original;

                if (watermark.type == Watermark.Type.Text)
                {
                    // Each fixed word produces a single metafile that is shared by page 1 and
                    // later pages, which is why both positions come from textPosN. A textText
                    // value outside the three branches leaves both images null.
                    if (watermark.textText == Watermark.ImageText.Draft)
                    {
                        imageN = CreateMetafile("Entwurf", watermark.textFontName,
                                                watermark.textFontSize, watermark.textFontStyle,
                                                Color.FromArgb(watermark.textFontColor), FREETEXT_ROTATION,
                                                errors);
                        image1 = imageN;
                    }
                    else if (watermark.textText == Watermark.ImageText.Copy)
                    {
                        imageN = CreateMetafile("Kopie", watermark.textFontName,
                                                watermark.textFontSize, watermark.textFontStyle,
                                                Color.FromArgb(watermark.textFontColor), FREETEXT_ROTATION,
                                                errors);
                        image1 = imageN;
                    }
                    else if (watermark.textText == Watermark.ImageText.Secret)
                    {
                        imageN = CreateMetafile("Vertraulich", watermark.textFontName, 
                                                watermark.textFontSize, watermark.textFontStyle,
                                                Color.FromArgb(watermark.textFontColor), FREETEXT_ROTATION,
                                                errors);
                        image1 = imageN;
                    }
                    ipos1 = watermark.textPosN;
                    iposn = watermark.textPosN;
                }
                else if (watermark.type == Watermark.Type.FreeText)
                {
                    // An empty freeTextN leaves imageN null, so later pages get nothing. Page 1
                    // still gets freeText1 when freeLikeN is false.
                    if (!String.IsNullOrEmpty(watermark.freeTextN))
                    {
                        imageN = CreateMetafile(watermark.freeTextN, watermark.freeFontName,
                                                watermark.freeFontSize, watermark.freeFontStyle,
                                                Color.FromArgb(watermark.freeFontColor), FREETEXT_ROTATION,
                                                errors);
                        iposn = watermark.freePosN;
                    }
                    // With freeLikeN, page 1 shares the very same metafile object. With freeLikeN
                    // false and freeText1 empty, page 1 stays blank.
                    if (watermark.freeLikeN)
                    {
                        image1 = imageN;
                        ipos1 = watermark.freePosN;
                    }
                    else if (!String.IsNullOrEmpty(watermark.freeText1))
                    {
                        image1 = CreateMetafile(watermark.freeText1, watermark.freeFontName,
                                                watermark.freeFontSize, watermark.freeFontStyle,
                                                Color.FromArgb(watermark.freeFontColor), FREETEXT_ROTATION,
                                                errors);
                        ipos1 = watermark.freePos1;                        
                    }
                }
                else if (watermark.type == Watermark.Type.Custom)
                {
                    // The file for later pages is handled independently of the page-1 file. If one
                    // file is missing, it is reported and the other is still loaded.
                    if (!String.IsNullOrEmpty(watermark.imageFileN))
                    {
                        if (System.IO.File.Exists(watermark.imageFileN))
                        {
                            imageN = new Bitmap(watermark.imageFileN);
                            iposn = watermark.imagePosN;
                        }
                        else
                        {
                            LOGGER.ErrorFormat("Hintergrund-Bild '{0}' nicht gefunden", watermark.imageFileN);
                            errors.Add(String.Format("Hintergrund-Bild '{0}' nicht gefunden", watermark.imageFileN));
                        }
                    }
                    // When image1LikeN is true, page 1 reuses the later-pages bitmap and its
                    // position. Otherwise an empty imageFile1 leaves page 1 blank, even if
                    // imageFileN exists.
                    if (!watermark.image1LikeN)
                    {
                        if (!String.IsNullOrEmpty(watermark.imageFile1))
                        {
                            if (System.IO.File.Exists(watermark.imageFile1))
                            {
                                image1 = new Bitmap(watermark.imageFile1);
                                ipos1 = watermark.imagePos1;
                            }
                            else
                            {
                                LOGGER.ErrorFormat("Hintergrund-Bild '{0}' nicht gefunden", watermark.imageFile1);
                                errors.Add(String.Format("Hintergrund-Bild '{0}' nicht gefunden", watermark.imageFile1));
                            }
                        }
                    }
                    else
                    {
                        image1 = imageN;
                        ipos1 = watermark.imagePosN;
                    }
                }

                TXTextControl.Image lastimage = null;                
                foreach (Page page in pages)
                {
                    // The images are chosen by the page number itself, not by the offset from
                    // startPage. Page 1 uses image1 and every other page uses imageN, each wrapped
                    // in a new control image so the pages never share an object.
                    if (page.Number >= startPage)
                    {
                        lastimage = null;

                        if (page.Number == 1)
                        {
                            if (image1 != null)
                            {
                                lastimage = new TXTextControl.Image(image1);
                                psel = ipos1;
                            }
                        }
                        else
                        {
                            if (imageN != null)
                            {
                                lastimage = new TXTextControl.Image(imageN);
                                psel = iposn;
                            }
                        }

                        if (lastimage != null)
                        {
                            lastimage.Name = NAME_WATERMARK;
                            lastimage.Sizeable = false;
                            lastimage.Moveable = false;
                            
                            // Inserted at (0,0) on this page. The alignment offsets computed below
                            // are added to whatever Location the control assigns, rather than
                            // replacing it.
                            Point location = new Point(0, 0);
                            images.Add(lastimage, page.Number, location, ImageInsertionMode.Behind | ImageInsertionMode.SwapPlacement);

                            // Current displayed size is the natural size times the scaling
                            // percent, in the same units as the page bounds. Example used below: a
                            // 2000 × 1000 image at 100 % on a 11906 × 16838 page.
                            double ix = lastimage.Size.Width * lastimage.HorizontalScaling / 100d;
                            double iy = lastimage.Size.Height * lastimage.VerticalScaling / 100d;
                            double pw = page.Bounds.Width;
                            double ph = page.Bounds.Height;
                            int x = 0, y = 0;
                            double sx = 100, sy = 100;

                            // Only the size bits are compared. With none or more than one size bit
                            // set, neither branch matches, the factors stay 100 and the image
                            // keeps its original size. Stretch sets each axis on its own, giving
                            // sx 595.3 and sy 1683.8 for the example.
                            if ((psel & (Watermark.ImagePosition.Original | 
                                         Watermark.ImagePosition.Fit | 
                                         Watermark.ImagePosition.Stretch)) == Watermark.ImagePosition.Stretch)
                            {
                                x = 0;
                                y = 0;
                                sx = pw * 100 / ix;
                                sy = ph * 100 / iy;
                            }
                            else if ((psel & (Watermark.ImagePosition.Original |
                                              Watermark.ImagePosition.Fit |
                                              Watermark.ImagePosition.Stretch)) == Watermark.ImagePosition.Fit)
                            {
                                x = 0;
                                y = 0;
                                sx = pw * 100 / ix;
                                sy = ph * 100 / iy;
                                sy = Math.Min(sx, sy);
                                sx = Math.Min(sx, sy);
                            }
                            // From here ix and iy are the scaled size, which the alignment below
                            // uses.
                            ix = ix * sx / 100;
                            iy = iy * sy / 100;
                            

                            // Alignment uses one bit from the horizontal group. Center example:
                            // (11906/2 − 5953/2) = 2976.5, truncated to 2976. With no bit or
                            // several bits, x stays 0. Right gives a negative x when the image is
                            // wider than the page.
                            if ((psel & (Watermark.ImagePosition.Left | 
                                         Watermark.ImagePosition.Center |
                                         Watermark.ImagePosition.Right)) == Watermark.ImagePosition.Left)
                            {
                                x = 0;
                            } 
                            else if ((psel & (Watermark.ImagePosition.Left |
                                              Watermark.ImagePosition.Center |
                                              Watermark.ImagePosition.Right)) == Watermark.ImagePosition.Center)
                            {
                                x = (int) (pw/2 - ix/2);
                            }
                            else if ((psel & (Watermark.ImagePosition.Left |
                                              Watermark.ImagePosition.Center |
                                              Watermark.ImagePosition.Right)) == Watermark.ImagePosition.Right)
                            {
                                x = (int)(pw - ix);
                            }

                            // Same rule vertically. Middle example: 16838/2 − 5953/2 = 5442.5,
                            // truncated to 5442.
                            if ((psel & (Watermark.ImagePosition.Top |
                                         Watermark.ImagePosition.Middle |
                                         Watermark.ImagePosition.Bottom)) == Watermark.ImagePosition.Top)
                            {
                                y = 0;
                            } 
                            else if ((psel & (Watermark.ImagePosition.Top |
                                              Watermark.ImagePosition.Middle |
                                              Watermark.ImagePosition.Bottom)) == Watermark.ImagePosition.Middle)
                            {
                                y = (int) (ph/2 - iy/2);
                            }
                            else if ((psel & (Watermark.ImagePosition.Top |
                                              Watermark.ImagePosition.Middle |
                                              Watermark.ImagePosition.Bottom)) == Watermark.ImagePosition.Bottom)
                            {
                                y = (int)(ph - iy);
                            }

                            // Location changes only for a nonzero offset, and the offset is added
                            // to the position the control chose at insertion.
                            if (x != 0 || y != 0)
                            {
                                LOGGER.DebugFormat("Seite: {0}, Location: {1}/{2}", 
                                                   page.Number, 
                                                   lastimage.Location.X,
                                                   lastimage.Location.Y);                                
                                lastimage.Location = new Point(lastimage.Location.X + x,
                                                               lastimage.Location.Y + y);                                
                            }

                            // Factors are rounded to whole percent, for example 595.3 becomes 595.
                            // The logged ix and iy were computed with the unrounded factors.
                            lastimage.HorizontalScaling = (int) Math.Round(sx);
                            lastimage.VerticalScaling = (int) Math.Round(sy);

                            LOGGER.DebugFormat("Seite: {4}, Bild: {0}/{1}, Seite: {2}/{3}", 
                                               ix, iy, pw, ph, page.Number);                            
                        }
                    }
                }
                // Each page's image holds its own copy, so the source pictures are released here.
                if (image1 != null) image1.Dispose();
                if (imageN != null) imageN.Dispose();
            }
        }

        public static void DeleteWatermark(TXTextControl.ServerTextControl textControl, List<String> errors)
        {
            ImageCollection images = textControl.Images;
            DeleteWatermark(images, errors);
        }

        public static void DeleteWatermark(TXTextControl.TextControl textControl, List<String> errors)
        {
            ImageCollection images = textControl.Images;
            DeleteWatermark(images, errors);
        }

        /// <summary>
        /// Matches are collected first and removed in a second pass, so the collection is not
        /// modified while it is being enumerated. If nothing matches, nothing changes.
        /// </summary>
        public static void DeleteWatermark(ImageCollection images, List<String> errors)
        {
            List<TXTextControl.Image> deleteImages = new List<TXTextControl.Image>();
            foreach (TXTextControl.Image image in images)
            {
                if (NAME_WATERMARK.Equals(image.Name))
                {
                    deleteImages.Add(image);
                }
            }
            foreach (TXTextControl.Image image in deleteImages)
            {
                images.Remove(image);
            }
        }

        public static Boolean ContainsWatermark(TXTextControl.ServerTextControl textControl)
        {
            ImageCollection images = textControl.Images;
            return ContainsWatermark(images);
        }

        public static Boolean ContainsWatermark(TXTextControl.TextControl textControl)
        {
            ImageCollection images = textControl.Images;
            return ContainsWatermark(images);
        }

        /// <summary>
        /// Returns true as soon as one image has the marker name. An empty collection gives false.
        /// </summary>
        public static Boolean ContainsWatermark(ImageCollection images)
        {
            Boolean found = false;
            foreach (TXTextControl.Image image in images)
            {
                if (NAME_WATERMARK.Equals(image.Name))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Draws the text rotated about its centre into a new metafile sized to the rotated outline
        /// plus a margin, and returns it for the caller to dispose. Font problems are reported to
        /// errors, but drawing continues with whatever font the constructor returned.
        /// </summary>
        public static Metafile CreateMetafile(string text, string fontname, float fontsize, FontStyle fontstyle,
                                              Color fontColor, float rotation, List<string> errors)
        {
            LOGGER.InfoFormat("Font erzeugen: {0}, {1}, {2}, {3}", fontname, fontsize, fontstyle, fontColor);
            Font font = new Font(fontname, fontsize, fontstyle);
            // A font that is not installed is silently replaced by another family.
            if (!font.Name.Equals(fontname, StringComparison.OrdinalIgnoreCase))
            {
                // Tells a font that is installed but still came back under another name apart from
                // one that is absent. This lookup compares names case-sensitively, unlike the
                // check above, and scans every family.
                Boolean isInstalled = false;
                foreach (FontFamily family in FontFamily.Families)
                {
                    if (family.Name.Equals(fontname))
                    {
                        isInstalled = true;
                    }
                }
                if (isInstalled)
                {
                    LOGGER.ErrorFormat("Font konnte nicht erzeugt werden: {0}, {1}, {2}, {3}", fontname, fontsize, fontstyle, fontColor);
                    errors.Add(String.Format("Font konnte nicht erzeugt werden: {0}, {1}, {2}, {3}", fontname, 
                                             fontsize, fontstyle, fontColor));
                }
                else
                {
                    LOGGER.ErrorFormat("Font konnte nicht erzeugt werden: {0}, {1}, {2}, {3}\nFont nicht installiert.", 
                                       fontname, fontsize, fontstyle, fontColor);
                    errors.Add(String.Format("Font konnte nicht erzeugt werden: {0}, {1}, {2}, {3}\nFont nicht installiert.",
                                             fontname, fontsize, fontstyle, fontColor));
                }
            }
            // Null is drawn as an empty string. The outline then has zero size and the frame is
            // only the margin: 2 × font size on each axis, for example 144 × 144 at 72 pt.
            if (text == null)
            {
                LOGGER.DebugFormat("Wasserzeichen ohne Text aufgerufen.");
                text = "";
            }

            SolidBrush fontbrush = new SolidBrush(fontColor);
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;

            // Bounds are measured at a fixed 96 dpi and then grown by the font size on every side.
            // Example: a 400 × 400 rotated outline at 72 pt becomes 544 × 544.
            RectangleF bounds = GetRotatedTextBounds(text, font, format, rotation, 96);
            bounds.Inflate(font.Size, font.Size);
            Metafile watermarkMetafile = MakeMetafile(bounds.Width, bounds.Height, null);

            using (Graphics g0 = Graphics.FromImage(watermarkMetafile))
            {
                // Filled with white first, so the whole frame is painted rather than left empty.
                g0.Clear(Color.White);
                g0.SmoothingMode = SmoothingMode.AntiAlias;
                g0.PageUnit = GraphicsUnit.Display;

                // Rotation is about the frame centre, and the unrotated text is centred on that
                // same point. The rotated text therefore stays centred regardless of the angle.
                float x = bounds.Width / 2;
                float y = bounds.Height / 2;

                System.Drawing.Drawing2D.GraphicsState state0 = g0.Save();
                System.Drawing.Drawing2D.Matrix matrix0 = new System.Drawing.Drawing2D.Matrix();
                matrix0.RotateAt(rotation, new PointF(x, y), System.Drawing.Drawing2D.MatrixOrder.Append);
                g0.Transform = matrix0;
                SizeF sizef = g0.MeasureString(text, font);
                g0.DrawString(text, font, fontbrush, bounds.Width/2 - sizef.Width/2,
                              bounds.Height/2 - sizef.Height/2, format);
                // State is restored and the matrix disposed inside the using block, before the
                // Graphics is disposed and the metafile is returned.
                g0.Restore(state0);
                matrix0.Dispose();
            }            
            font.Dispose();
            fontbrush.Dispose();
            format.Dispose();
            return watermarkMetafile;
        }

        /// <summary>
        /// Converts the font's point size to pixels at dpiY (72 pt at 96 dpi gives 96 px) and
        /// builds the text outline at the origin. It rotates the outline about (0,0) and returns
        /// the axis-aligned bounds. X and Y can be negative; CreateMetafile uses only the width and
        /// height.
        /// </summary>
        public static RectangleF GetRotatedTextBounds(string text, Font font,
                                   StringFormat format, float rotation, float dpiY)
        {
            // Create a graphics path and add the text to it.
            GraphicsPath path = new GraphicsPath();
            float em_size = dpiY * font.Size / 72;
            path.AddString(text, font.FontFamily, (int)font.Style,
                em_size, new PointF(0, 0), format);
            // Rotate the path.
            Matrix matrix = new Matrix();
            matrix.Rotate(rotation, MatrixOrder.Append);
            path.Transform(matrix);                       
            RectangleF bounds = path.GetBounds();
            matrix.Dispose();
            path.Dispose();
            return bounds;
        }

        /// <summary>
        /// Creates an empty metafile of width × height pixels, referenced to the device context of
        /// a throwaway 16 × 16 bitmap. A non-empty filename backs it with that file; otherwise it
        /// is held in memory. Exactly one GetHdc runs on either branch and is paired with the
        /// ReleaseHdc after construction.
        /// </summary>
        private static Metafile MakeMetafile(float width, float height, string filename)
        {
            using (Bitmap bm_dummy = new Bitmap(16, 16))
            {
                using (Graphics dummy = Graphics.FromImage(bm_dummy))
                {
                    RectangleF bounds = new RectangleF(0, 0, width, height);
                    Metafile metafile;
                    if (filename != null && filename.Length > 0)
                    {
                        metafile = new Metafile(filename, dummy.GetHdc(), bounds, MetafileFrameUnit.Pixel);
                    }
                    else
                    {
                        metafile = new Metafile(dummy.GetHdc(), bounds, MetafileFrameUnit.Pixel);
                    }
                    dummy.ReleaseHdc();
                    return metafile;
                }
            }            
        }
    }
}
