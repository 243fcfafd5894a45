/*
 * Builds PDF reports with PdfSharp. GenerateReturnNote writes a localized failure note for one
 * meter and passes it, with the log text, to ReportPages.ReturnNote for layout. It then hands the
 * document to SavePdf, which saves it and launches the saved file on a background task.
 * ReportPages holds separate page builders. Each adds pages to a caller-supplied PdfDocument and
 * stamps the logo in the same rectangle (x 500, y 10, 50 by 25), taking positions and fonts from
 * the shared ReportParams constants. The title, settings and decoded-data builders take a running
 * page counter, increment it when they add a page and return it so callers can thread it through
 * successive calls. Those three catch and ignore exceptions, while the two text builders split
 * their input into fixed line-count chunks, one per page.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Diagnostics;

namespace Jaltelio.Common.Ui.CordonelPreadjustmentUi
{
    public static class GenerateReport
    {
        /// <summary>
        /// Builds and saves a return note whose body is the failure summary, two blank lines, then
        /// logData. Any exception (including a null Logo) and a false result from SavePdf both end
        /// in the same error message box, so callers get no return value or exception to check.
        /// </summary>
        public static void GenerateReturnNote(int meterIndex, string pcbID, string reason, string logData, CultureInfo culture, System.Drawing.Image Logo)
        {
            string UserName = Environment.UserName;     //Username of PC
            DateTime now = DateTime.Now;
            string reportInfo = string.Empty;
            string filename = string.Empty;
            string title = String.Empty;
            try
            {
                // Only a culture named exactly de-DE selects German text. A null culture, or any
                // other one including other German locales such as de-AT, falls back to English.
                if (culture == null || culture.Name != "de-DE")
                {
                    title = "Return note";
                    // The date in the body is formatted with the current thread culture, while the
                    // file-name timestamp uses the passed culture. Example: meter 2 at 14:05:09
                    // gives a name of the form Return note_METER2_yyyyMMdd_140509.pdf.
                    reportInfo = string.Format("METER{0} failed." + "\n" + "PCB-ID\t{1}" + "\n" + "Reason:\t{2}" + "\n" + "Date:\t{3}" + "\n" + "User name:\t{4}" + "\n", meterIndex, pcbID, reason, now.ToString("yyyy-MM-dd HH:mm:ss"), UserName);
                    filename = string.Format("Return note_METER{0}_{1}.pdf", meterIndex, now.ToString("yyyyMMdd_HHmmss", culture));
                }
                else
                {
                    title = "Rückläuferschein";
                    reportInfo = string.Format("ZÄHLER{0} fehlgeschlagen." + "\n" + "Leiterplattennummer:\t{1}" + "\n" + "Grund:\t{2}" + "\n" + "Datum:\t{3}" + "\n" + "Benutzername:\t{4}" + "\n", meterIndex, pcbID, reason, now.ToString("yyyy-MM-dd HH:mm:ss"), UserName);
                    filename = string.Format("Rückläuferschein_ZÄHLER{0}_{1}.pdf", meterIndex, now.ToString("yyyyMMdd_HHmmss", culture));
                }

                // Not disposed here; SavePdf saves it.
                PdfDocument report = new PdfDocument();
                {
                    // The System.Drawing image is re-encoded as PNG into memory so that an XImage
                    // can be built from the stream.
                    MemoryStream pictureStream = new MemoryStream();
                    Logo.Save(pictureStream, System.Drawing.Imaging.ImageFormat.Png);
                    XImage logo = XImage.FromStream(pictureStream);
                    ReportPages.ReturnNote(title, reportInfo + "\n\n" + logData, report, logo);
                    // The relative path puts the PDF in the parent of the process's current
                    // working directory.
                    if (!SavePdf(report, "..\\" + filename, culture))
                        MessageBox.Show("Return note generation failed", "Form closing", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Return note generation failed", "Form closing", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Saves, then opens the file on a background task, so this returns false when the save
        /// fails. An exception thrown by Process.Start inside the task does not reach this catch.
        /// </summary>
        public static bool SavePdf(PdfDocument document, string fullpath, CultureInfo culture)
        {
            try
            {
                document.Save(fullpath);
                // The launch is queued and not awaited, so true is returned as soon as the save
                // succeeds, before the file is opened.
                Task.Factory.StartNew(() =>
                {
                    Process.Start(fullpath);
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Layout constants are in PDF points measured from the page's top-left corner, alongside
        /// column indices and the shared fonts. As static readonly fields, the fonts are created
        /// once when the class is first used and reused for every page and document.
        /// </summary>
        private static class ReportParams
        {
            public const int LogoXPos = 500;
            public const int LogoYPos = 10;
            public const int LogoXSize = 50;
            public const int LogoYSize = 25;

            public const int HeadlineXPos = 0;
            public const int HeadlineYPos = 50;

            public const int Headline2XPos = 128;
            public const int Headline2YPos = 113;

            public const int PageNumberXPosition = 220;
            public const int PageNumberYPosition = -20;

            public const int StandardTextXPos = 128;
            /// <summary>
            /// Derived from Headline2YPos: 113 + 37 = 150, so body text starts 37 points below the
            /// second-level heading.
            /// </summary>
            public const int StandardTextYPos = GenerateReport.ReportParams.Headline2YPos + 37;

            public const int ImageXSize = 400;
            public const int ImageYSize = 240;

            public const int ImageXPos = 125;
            public const int ImageYPos = 135;

            public const int IntroductionXPos = 100;
            public const int IntroductionYPos = 600;

            /// <summary>
            /// These are indices into the columns arrays passed to Settings and DecodedData, not x
            /// positions.
            /// </summary>
            public const int Column1 = 0;
            public const int Column2 = 1;
            public const int Column3 = 2;
            public const int Column4 = 3;
            public const int Column5 = 4;

            public static readonly XFont font20 = new XFont("Eras Bold ITC ", 20, XFontStyleEx.Bold);
            public static readonly XFont font14 = new XFont("Calibri", 14, XFontStyleEx.Bold);
            public static readonly XFont font12 = new XFont("Calibri", 12, XFontStyleEx.BoldItalic);
            public static readonly XFont fontStandard = new XFont("Calibri", 10, XFontStyleEx.Regular);
            public static readonly XFont fontSmall = new XFont("Calibri", 9, XFontStyleEx.Regular);
            public static readonly XFont fontVerySmall = new XFont("Calibri", 8, XFontStyleEx.Regular);
        }

        public static class ReportPages
        {

            public static void Logfile(string text, PdfDocument report, XImage logo)
            {
                if (text == null || report == null)
                {
                    return;
                }
                string[] lines = text.Split('\n');
                double totalCount = lines.Count();
                // Dividing in double lets Math.Ceiling round a partial last page up.
                double pageCount = totalCount / 60;
                int count = (int)Math.Ceiling(pageCount);
                string[] pageTexts = new string[count];


                for (int x = 0; x < totalCount; ++x)
                {
                    int index = (int)Math.Floor(x / 60.0);
                    // Slots start null, and concatenating null with a string yields that string,
                    // so the first line of each chunk needs no special case.
                    pageTexts[index] = pageTexts[index] + lines[x] + "\n";
                }


                for (int i = 0; i < count; ++i)
                {
                    PdfPage page = report.AddPage();
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XTextFormatter tf = new XTextFormatter(gfx);
                    gfx.DrawImage(logo, new XRect(GenerateReport.ReportParams.LogoXPos, GenerateReport.ReportParams.LogoYPos, GenerateReport.ReportParams.LogoXSize, GenerateReport.ReportParams.LogoYSize));
                    // The text box's top is StandardTextXPos - 58 = 128 - 58 = 70 points. Each
                    // page draws only its own 60-line chunk.
                    tf.DrawString(pageTexts[i], GenerateReport.ReportParams.fontSmall, XBrushes.Black, new XRect(50, GenerateReport.ReportParams.StandardTextXPos - 58, 600, page.Height.Point - 10), XStringFormats.TopLeft);
                }
            }

            /// <summary>
            /// Adds one cover page, sets the document's Info.Title metadata and returns the counter
            /// plus one, held at 65535 rather than wrapping. The increment happens before drawing,
            /// so a drawing exception swallowed by the empty catch still returns the advanced
            /// count. A null report returns 0 instead of the passed counter.
            /// </summary>
            public static ushort TitlePage(ushort pagecounter, string introduction, string title, string date, string operatorName, string serialNo, PdfDocument report, XImage logo, CultureInfo culture)
            {
                if (report == null)
                {
                    return 0;
                }
                try
                {
                    if (pagecounter < ushort.MaxValue)
                    {
                        ++pagecounter;
                    }
                    report.Info.Title = title;
                    PdfPage page = report.AddPage();
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XTextFormatter tf = new XTextFormatter(gfx);
                    gfx.DrawImage(logo, new XRect(GenerateReport.ReportParams.LogoXPos, GenerateReport.ReportParams.LogoYPos, GenerateReport.ReportParams.LogoXSize, GenerateReport.ReportParams.LogoYSize));
                    // Each line below is centred in a page-sized rectangle whose top is offset
                    // from StandardTextYPos (150). The offsets are -200 for the title, -100 for
                    // the date, -50 for "by", 0 for the operator and +100 for the serial number,
                    // so the lines stack down the middle of the page at those spacings.
                    gfx.DrawString(title + "\n\n\n", GenerateReport.ReportParams.font20, XBrushes.Black, new XRect(0, GenerateReport.ReportParams.StandardTextYPos - 350, page.Width.Point, page.Height.Point), XStringFormats.Center);
                    gfx.DrawString(date, GenerateReport.ReportParams.font14, XBrushes.Black, new XRect(0, GenerateReport.ReportParams.StandardTextYPos - 250, page.Width.Point, page.Height.Point), XStringFormats.Center);
                    gfx.DrawString("by", GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(0, GenerateReport.ReportParams.StandardTextYPos - 200, page.Width.Point, page.Height.Point), XStringFormats.Center);
                    gfx.DrawString(operatorName, GenerateReport.ReportParams.font14, XBrushes.Black, new XRect(0, GenerateReport.ReportParams.StandardTextYPos - 150, page.Width.Point, page.Height.Point), XStringFormats.Center);
                    gfx.DrawString("Serial number: " + serialNo, GenerateReport.ReportParams.font14, XBrushes.Black, new XRect(0, GenerateReport.ReportParams.StandardTextYPos - 50, page.Width.Point, page.Height.Point), XStringFormats.Center);

                    // The introduction is wrapped by XTextFormatter inside a 400 by 200 box
                    // starting at (100, 600).
                    tf.DrawString(introduction, GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.IntroductionXPos, GenerateReport.ReportParams.IntroductionYPos, 400, 200), XStringFormats.TopLeft);
                }
                catch (Exception)
                {
                }
                return pagecounter;
            }

            /// <summary>
            /// Uses the same paging scheme as Logfile, but with 70 lines per page in the very small
            /// font. Only the first page carries the headline, at (250, 20), with its body starting
            /// at HeadlineYPos 50. Later pages start the body at 113 - 43 = 70. Example: 150 lines
            /// give ceiling(150 / 70) = 3 pages holding 70, 70 and 10 lines.
            /// </summary>
            public static void ReturnNote(string headline, string text, PdfDocument report, XImage logo)
            {
                if (text == null || report == null)
                {
                    return;
                }
                string[] lines = text.Split('\n');
                double totalCount = lines.Count();
                double pageCount = totalCount / 70;
                int count = (int)Math.Ceiling(pageCount);
                string[] pageTexts = new string[count];


                for (int x = 0; x < totalCount; ++x)
                {
                    int index = (int)Math.Floor(x / 70.0);
                    pageTexts[index] = pageTexts[index] + lines[x] + "\n";
                }


                for (int i = 0; i < count; ++i)
                {
                    PdfPage page = report.AddPage();
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XTextFormatter tf = new XTextFormatter(gfx);
                    gfx.DrawImage(logo, new XRect(GenerateReport.ReportParams.LogoXPos, GenerateReport.ReportParams.LogoYPos, GenerateReport.ReportParams.LogoXSize, GenerateReport.ReportParams.LogoYSize));
                    if (i == 0)
                    {
                        tf.DrawString(headline, GenerateReport.ReportParams.font20, XBrushes.Black, new XRect(250, 50 - 30, 600, 20), XStringFormats.TopLeft);
                        tf.DrawString(pageTexts[i], GenerateReport.ReportParams.fontVerySmall, XBrushes.Black, new XRect(60, GenerateReport.ReportParams.HeadlineYPos, 600, page.Height.Point - 30), XStringFormats.TopLeft);
                    }
                    else
                    {
                        tf.DrawString(pageTexts[i], GenerateReport.ReportParams.fontVerySmall, XBrushes.Black, new XRect(50, GenerateReport.ReportParams.Headline2YPos - 43, 600, page.Height.Point - 10), XStringFormats.TopLeft);
                    }
                }
            }

            /// <summary>
            /// Adds one page with the software version and, when enable is set, the first three
            /// entries of columns side by side. The counter here is an int held at int.MaxValue.
            /// With enable true, columns needs at least three entries. A shorter array throws
            /// inside the try, the empty catch swallows it and the page is left without its page
            /// number.
            /// </summary>
            public static int Settings(int pagecounter, string textSoftwareVersion, string[] columns, bool enable, PdfDocument report, XImage logo, CultureInfo culture)
            {
                if (report == null || columns == null)
                {
                    return 0;
                }
                try
                {
                    if (pagecounter < int.MaxValue)
                    {
                        ++pagecounter;
                    }
                    PdfPage page = report.AddPage();
                    XGraphics gfx = XGraphics.FromPdfPage(page);
                    XTextFormatter tf2 = new XTextFormatter(gfx);
                    gfx.DrawImage(logo, new XRect(GenerateReport.ReportParams.LogoXPos, GenerateReport.ReportParams.LogoYPos, GenerateReport.ReportParams.LogoXSize, GenerateReport.ReportParams.LogoYSize));

                    gfx.DrawString("Settings", GenerateReport.ReportParams.font20, XBrushes.Black, new XRect(GenerateReport.ReportParams.HeadlineXPos, GenerateReport.ReportParams.HeadlineYPos, page.Width.Point, page.Height.Point), XStringFormats.TopCenter);
                    gfx.DrawString("Software Version", GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.Headline2XPos, GenerateReport.ReportParams.Headline2YPos, page.Width.Point, page.Height.Point), XStringFormats.TopLeft);
                    tf2.DrawString(textSoftwareVersion, GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos, GenerateReport.ReportParams.StandardTextYPos, 400, 200), XStringFormats.TopLeft);

                    XTextFormatter tf = new XTextFormatter(gfx);
                    if (enable)
                    {
                        gfx.DrawString("Values obtained from register readout", GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.Headline2XPos, 263, page.Width.Point, page.Height.Point), XStringFormats.TopLeft);
                        // Column text sits at y = 150 + 150 = 300, below the heading at 263, at x
                        // = 128, 268 and 318.
                        tf.DrawString(columns[GenerateReport.ReportParams.Column1], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos, GenerateReport.ReportParams.StandardTextYPos + 150, 400, 200), XStringFormats.TopLeft);
                        tf.DrawString(columns[GenerateReport.ReportParams.Column2], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos + 140, GenerateReport.ReportParams.StandardTextYPos + 150, 400, 200), XStringFormats.TopLeft);
                        tf.DrawString(columns[GenerateReport.ReportParams.Column3], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos + 190, GenerateReport.ReportParams.StandardTextYPos + 150, 400, 200), XStringFormats.TopLeft);
                    }

                    // The page-sized rectangle is shifted 220 right and 20 up. BottomCenter places
                    // the number at its bottom middle, 20 points above the page bottom and 220
                    // points right of the page centre.
                    gfx.DrawString("Page " + pagecounter.ToString(culture), GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.PageNumberXPosition, GenerateReport.ReportParams.PageNumberYPosition, page.Width.Point, page.Height.Point), XStringFormats.BottomCenter);
                }
                catch (Exception)
                {
                }
                return pagecounter;
            }

            /// <summary>
            /// Adds at most one page laying out columns[0] followed by up to three labeled columns
            /// chosen by the enableColumn flags. The highest enabled flag sets the minimum columns
            /// length, so enableColumn4 needs four entries. A shorter array throws, and the empty
            /// catch leaves the page partly drawn. A null report or columns returns 0.
            /// </summary>
            public static ushort DecodedData(
                ushort pagecounter,
                string[] columns,
                bool enable,
                bool enableColumn2,
                bool enableColumn3,
                bool enableColumn4,
                PdfDocument report,
                XImage logo,
                CultureInfo culture)
            {
                if (report == null || columns == null)
                {
                    return 0;
                }
                try
                {
                    // The | operators bind tighter than &&, so this reads enable && (enableColumn2
                    // || enableColumn3 || enableColumn4), with all three flags evaluated. When
                    // false, no page is added and the counter is returned unchanged.
                    if (enable && enableColumn2 | enableColumn3 | enableColumn4)
                    {
                        if (pagecounter < ushort.MaxValue)
                        {
                            ++pagecounter;
                        }
                        PdfPage page = report.AddPage();
                        XGraphics gfx = XGraphics.FromPdfPage(page);
                        XTextFormatter tf = new XTextFormatter(gfx);
                        int offset = -20;

                        gfx.DrawString("Decoded Data", GenerateReport.ReportParams.font20, XBrushes.Black, new XRect(GenerateReport.ReportParams.HeadlineXPos, GenerateReport.ReportParams.HeadlineYPos, page.Width.Point, page.Height.Point), XStringFormats.TopCenter);

                        // Each disabled column moves the whole block 40 points right. With all
                        // three enabled, offset stays -20 and columns[0] starts at 128 - 20 = 108.
                        // With only one enabled, offset is -20 + 80 = 60, giving x = 188.
                        if (!enableColumn2)
                        {
                            offset += 40;
                        }
                        if (!enableColumn3)
                        {
                            offset += 40;
                        }
                        if (!enableColumn4)
                        {
                            offset += 40;
                        }

                        tf.DrawString(columns[GenerateReport.ReportParams.Column1], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos + offset, GenerateReport.ReportParams.StandardTextYPos, 400, 200), XStringFormats.TopLeft);

                        // The 120 step turns offset into the x shift for the first enabled labeled
                        // column. With all enabled it becomes 100, which puts the columns at x
                        // 228, 338 and 448, each 110 apart.
                        offset += 120;

                        gfx.DrawImage(logo, new XRect(GenerateReport.ReportParams.LogoXPos, GenerateReport.ReportParams.LogoYPos, GenerateReport.ReportParams.LogoXSize, GenerateReport.ReportParams.LogoYSize));
                        gfx.DrawString("Page " + pagecounter.ToString(culture), GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.PageNumberXPosition, GenerateReport.ReportParams.PageNumberYPosition, page.Width.Point, page.Height.Point), XStringFormats.BottomCenter);

                        if (enableColumn2)
                        {
                            // Each enabled column blocks the calling thread for 100 ms before
                            // drawing, so a page with all three takes at least 300 ms.
                            System.Threading.Thread.Sleep(100);

                            // Labels go at Headline2YPos + 20 = 133 and their text at
                            // StandardTextYPos 150. Both use the same offset, so each label and
                            // its column share a left edge.
                            gfx.DrawString("PATH1", GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.Headline2XPos + offset, GenerateReport.ReportParams.Headline2YPos + 20, page.Width.Point, page.Height.Point), XStringFormats.TopLeft);
                            tf.DrawString(columns[GenerateReport.ReportParams.Column2], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos + offset, GenerateReport.ReportParams.StandardTextYPos, 400, 200), XStringFormats.TopLeft);

                            offset += 110;
                        }

                        if (enableColumn3)
                        {
                            System.Threading.Thread.Sleep(100);

                            gfx.DrawString("PATH2", GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.Headline2XPos + offset, GenerateReport.ReportParams.Headline2YPos + 20, page.Width.Point, page.Height.Point), XStringFormats.TopLeft);
                            tf.DrawString(columns[GenerateReport.ReportParams.Column3], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos + offset, GenerateReport.ReportParams.StandardTextYPos, 400, 200), XStringFormats.TopLeft);

                            offset += 110;
                        }

                        if (enableColumn4)
                        {
                            System.Threading.Thread.Sleep(100);

                            gfx.DrawString("PATH3", GenerateReport.ReportParams.font12, XBrushes.Black, new XRect(GenerateReport.ReportParams.Headline2XPos + offset, GenerateReport.ReportParams.Headline2YPos + 20, page.Width.Point, page.Height.Point), XStringFormats.TopLeft);
                            tf.DrawString(columns[GenerateReport.ReportParams.Column4], GenerateReport.ReportParams.fontStandard, XBrushes.Black, new XRect(GenerateReport.ReportParams.StandardTextXPos + offset, GenerateReport.ReportParams.StandardTextYPos, 400, 200), XStringFormats.TopLeft);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return pagecounter;
            }
        }
    }
}
