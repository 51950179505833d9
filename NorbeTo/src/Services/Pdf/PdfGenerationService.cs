/*
 * Builds a PDF from a list of image URLs and saves it to a path the user picks in a save dialog.
 * GeneratePdf drives the flow. It rejects an empty list and asks for the path, naming the file
 * from the optional title, shortened to 50 characters. It adds the title page first when one is
 * given. Then, for each URL, it downloads the bytes, optionally bakes a tiled watermark into them
 * with System.Drawing, and draws the image scaled and centered on its own A4 portrait page. All
 * instances share one static HttpClient, and a failure on one image is logged and skipped, so the
 * result depends only on whether the save succeeds.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System;

namespace NorbeTo.Services.Pdf;

/// <summary>
/// Implements pdf generation service behavior.
/// </summary>
public class PdfGenerationService : IPdfGenerationService
{
    /// <summary>
    /// Margin in points for the title page layout; image placement subtracts a literal 80, which
    /// equals two of these.
    /// </summary>
    private const double PageMargin = 40;
    private const string WatermarkText = "WATERMARK";

    /// <summary>
    /// Created once in the static constructor and reused for every download by every instance.
    /// </summary>
    private static readonly HttpClient HttpClient;

    private readonly ILogger<PdfGenerationService> _logger;

    /// <summary>
    /// Runs once per process. A PdfSharp Core build needs a font resolver before any XFont can be
    /// created, and the setting is global, so it also serves fonts created elsewhere in the
    /// process.
    /// </summary>
    static PdfGenerationService()
    {
        HttpClient = new HttpClient();

        if (PdfSharp.Capabilities.Build.IsCoreBuild)
        {
            GlobalFontSettings.FontResolver = new FailsafeFontResolver();
        }
    }

    /// <summary>
    /// Initializes a new instance of the PdfGenerationService class.
    /// </summary>
    public PdfGenerationService(ILogger<PdfGenerationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Generates pdf.
    /// </summary>
    public bool GeneratePdf(List<string> imageUrls, bool addWatermark, TitlePageModel? titlePage = null)
    {
        // Returns before the save dialog is shown, so the user is never asked for a path when
        // there is nothing to draw.
        if (imageUrls == null || imageUrls.Count == 0)
        {
            return false;
        }

        var fileNameTitle = titlePage?.Title;
        // Only the file name is shortened: a 60-character title becomes its first 50 characters,
        // then trimmed, while the title page still draws the full title.
        if (fileNameTitle?.Length > 50)
        {
            fileNameTitle = fileNameTitle.Substring(0, 50);
        }

        var savePath = GetSaveFilePath(fileNameTitle?.Trim());
        // Null means the dialog was cancelled, so no document is built.
        if (string.IsNullOrWhiteSpace(savePath))
        {
            return false;
        }

        using var document = new PdfDocument();

        // Added to an empty document, so it is page one whenever present.
        if (titlePage != null)
        {
            CreateTitlePage(document, titlePage.Title, titlePage.Subtitle,  titlePage.Author);
        }

        foreach (var imageUrl in imageUrls)
        {
            try
            {
                var imageBytes = DownloadImageBytes(imageUrl);
                // Download failures come back as null and are skipped without a log entry; only
                // later failures reach the catch below.
                if (imageBytes == null || imageBytes.Length == 0)
                {
                    continue;
                }

                if (addWatermark)
                {
                    // A failed watermark returns null and the unmarked bytes are used instead, so
                    // the image is kept either way.
                    imageBytes = AddWatermarkToImageBytes(imageBytes) ?? imageBytes;
                }

                using var imageStream = new MemoryStream(imageBytes, 0, imageBytes.Length, writable: false, publiclyVisible: true);
                // Decoding happens before AddPage, so an unreadable image throws without leaving a
                // blank page behind.
                using var xImage = XImage.FromStream(imageStream);

                var page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                page.Orientation = PdfSharp.PageOrientation.Portrait;

                using var gfx = XGraphics.FromPdfPage(page);

                DrawImageCenteredOnPage(gfx, page, xImage);
            }
            catch (Exception ex)
            {
                // The loop moves on to the next URL, so the file can hold fewer image pages than
                // URLs.
                _logger.LogError(ex, "PdfGenerationService exception while adding image {ImageUrl}", imageUrl);
            }
        }

        try
        {
            document.Save(savePath);
            // True means the file was written, not that every image was included.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PdfGenerationService exception while saving PDF to {FilePath}", savePath);
            return false;
        }
    }

    /// <summary>
    /// Performs the add watermark operation.
    /// </summary>
    public void AddWatermark(XGraphics graphics, PdfPage page)
    {
        if (graphics == null || page == null)
        {
            return;
        }

        // Restored at the end, so later drawing on the same graphics is not translated or rotated.
        var state = graphics.Save();

        var font = new XFont("Arial", 60, XFontStyleEx.Bold);
        // Alpha 60 out of 255 keeps the grey text mostly transparent.
        var brush = new XSolidBrush(XColor.FromArgb(60, 128, 128, 128));

        // The origin moves to the page center, so the -45 degree rotation pivots there and the
        // half-size offsets below center the text on it.
        graphics.TranslateTransform(page.Width / 2, page.Height / 2);
        graphics.RotateTransform(-45);

        var textSize = graphics.MeasureString(WatermarkText, font);

        graphics.DrawString(
            WatermarkText,
            font,
            brush,
            new XPoint(-textSize.Width / 2, textSize.Height / 2),
            XStringFormats.Default);

        graphics.Restore(state);
    }

    /// <summary>
    /// Creates title page.
    /// </summary>
    public PdfPage CreateTitlePage(PdfDocument document, string? title, string? subtitle, string? author)
    {
        var page = document.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        page.Orientation = PdfSharp.PageOrientation.Portrait;

        using var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Arial", 32, XFontStyleEx.Bold);
        var subtitleFont = new XFont("Arial", 14);
        var authorFont = new XFont("Arial", 12);

        var textBrush = XBrushes.Black;

        var fullRect = new XRect(0, 0, page.Width, page.Height);

        // The box is 120 points tall and starts 60 above the one-third line, so it is centered on
        // that line; on A4, about 842 points tall, it spans roughly 221 to 341.
        var titleTextRect = new XRect(
            PageMargin,
            fullRect.Height / 3 - 60,
            fullRect.Width - (PageMargin * 2),
            120);

        // XTextFormatter wraps long text onto several lines inside the box.
        var titleFormatter = new XTextFormatter(gfx)
        {
            Alignment = XParagraphAlignment.Center
        };

        titleFormatter.DrawString(title ?? string.Empty, titleFont, textBrush, titleTextRect);

        // Starts 10 points below the title box, however much of that box the title fills.
        var subtitleRect = new XRect(
            PageMargin,
            titleTextRect.Bottom + 10,
            fullRect.Width - (PageMargin * 2),
            120);

        var subtitleFormatter = new XTextFormatter(gfx)
        {
            Alignment = XParagraphAlignment.Center
        };

        subtitleFormatter.DrawString(subtitle ?? string.Empty, subtitleFont, textBrush, subtitleRect);

        // One margin tall, ending one margin above the bottom edge: on A4 it spans roughly 762 to
        // 802.
        var authorRect = new XRect(
            PageMargin,
            fullRect.Height - PageMargin  - PageMargin,
            fullRect.Width - (PageMargin * 2),
            PageMargin);

        var authorFormatter = new XTextFormatter(gfx)
        {
            Alignment = XParagraphAlignment.Right
        };

        authorFormatter.DrawString(author ?? string.Empty, authorFont, textBrush, authorRect);

        return page;
    }

    private static string? GetSaveFilePath(string? fileName)
    {
        var saveFileDialog = new SaveFileDialog
        {
            Filter = "PDF file (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = (fileName ?? "RalroVel-Document") + "_" + DateTime.Now.ToString("HH-mm-dd-MM-yyyy") + ".pdf"
        };

        var dialogResult = saveFileDialog.ShowDialog();
        // ShowDialog returns bool?, and both false and null count as cancel.
        if (dialogResult != true)
        {
            return null;
        }

        return saveFileDialog.FileName;
    }

    private static byte[]? DownloadImageBytes(string? imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return null;
        }

        try
        {
            // Blocks the calling thread until the whole body arrives. A non-success status throws
            // and ends in the catch, so every failure looks the same to the caller.
            return HttpClient.GetByteArrayAsync(imageUrl).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    private static void DrawImageCenteredOnPage(XGraphics gfx, PdfPage page, XImage image)
    {
        var availableWidth = page.Width - 80;
        var availableHeight = page.Height - 80;

        double drawWidth;
        double drawHeight;

        var widthScale = (double)availableWidth / image.PixelWidth;
        var heightScale = (double)availableHeight / image.PixelHeight;
        // The smaller scale keeps the aspect ratio and fits both directions. For example, a
        // 1000x500 px image on A4 (about 595x842) gives scales of 0.515 and 1.52, so it is drawn
        // at about 515x258, at x 40 and y about 292. Smaller images are enlarged.
        var scale = Math.Min(widthScale, heightScale);

        drawWidth = image.PixelWidth * scale;
        drawHeight = image.PixelHeight * scale;

        var drawX = (page.Width - drawWidth) / 2;
        var drawY = (page.Height - drawHeight) / 2;

        gfx.DrawImage(image, drawX, drawY, drawWidth, drawHeight);
    }

    private static byte[]? AddWatermarkToImageBytes(byte[] originalBytes)
    {
        try
        {
            using var inputStream = new MemoryStream(originalBytes);
            // GDI+ needs the stream open while the bitmap lives, and both are disposed at method
            // end; non-image data or an indexed pixel format throws here or in FromImage and
            // yields null.
            using var bitmap = new Bitmap(inputStream);

            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

                // For example, a 1200-pixel-wide image gets 100-pixel text.
                var repeatedFontSize = bitmap.Width / 12f;

                using var font = new System.Drawing.Font("Arial", repeatedFontSize, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);

                var textSize = graphics.MeasureString(WatermarkText, font);

                using var brush = new SolidBrush(System.Drawing.Color.FromArgb(70, 128, 128, 128));

                graphics.TranslateTransform(
                    bitmap.Width / 2.0f,
                    bitmap.Height / 2.0f);

                graphics.RotateTransform(-45);

                // Copies sit two text widths apart across and 2.5 text heights apart down,
                // measured in the rotated frame.
                var stepX = textSize.Width * 2.0f;
                var stepY = textSize.Height * 2.5f;

                // The grid spans three times the image size each way around the center, so the
                // rotated rows run past the image edges; anything drawn outside the bitmap is
                // clipped.
                var startX = -bitmap.Width * 1.5f;
                var endX = bitmap.Width * 1.5f;
                var startY = -bitmap.Height * 1.5f;
                var endY = bitmap.Height * 1.5f;

                for (float y = startY; y < endY; y += stepY)
                {
                    for (float x = startX; x < endX; x += stepX)
                    {
                        graphics.DrawString(
                            WatermarkText,
                            font,
                            brush,
                            x,
                            y);
                    }
                }

                graphics.ResetTransform();
            }

            using var outputStream = new MemoryStream();
            // The result is always PNG, whatever the input format was.
            bitmap.Save(outputStream, ImageFormat.Png);

            return outputStream.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
