using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace NorbeTo.Revit.Shared
{
    /// <summary>
    /// Exports the document's active view as a PNG through Revit and loads it as a bitmap for
    /// <see cref="Common.PipeService"/>.
    /// </summary>
    internal static class ActiveViewExporter
    {
        private const int PixelSize = 1920;

        public static Bitmap Export(Document document)
        {
            var folder = Path.Combine(Path.GetTempPath(), "RalroVel", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                document.ExportImage(new ImageExportOptions
                {
                    ExportRange = ExportRange.VisibleRegionOfCurrentView,
                    FilePath = Path.Combine(folder, "view"),
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = PixelSize,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG
                });

                // Revit chooses the final file name (it may add the view's name), so the one PNG in
                // the fresh folder is the export.
                var file = Directory.GetFiles(folder, "*.png").FirstOrDefault()
                    ?? throw new InvalidOperationException("Revit did not export the active view.");
                using (var image = Image.FromFile(file))
                {
                    return new Bitmap(image);
                }
            }
            finally
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}
