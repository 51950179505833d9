using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace NorbeTo.Services.Pdf;

public interface IPdfGenerationService
{
    /// <param name="titlePage">When non-null, a thematic first page with the title/subtitle/author is added before the image pages.</param>
    bool GeneratePdf(List<string> imageUrls, bool addWatermark, TitlePageModel? titlePage = null);

    /// <summary>
    /// Draws the watermark onto one page.
    /// </summary>
    void AddWatermark(XGraphics graphics, PdfPage page);

    PdfPage CreateTitlePage(PdfDocument document, string title, string subtitle, string author);
}
