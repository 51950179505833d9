// Stand-in for Autodesk.Revit.DB (Revit 2024+ RevitAPI.dll): a document with an active view that
// exports that view as an image file, as the host does. The host's renderer is not rebuilt: the
// stand-in writes a blank (white) image of the requested pixel size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Autodesk.Revit.DB
{
    public class View
    {
        public View(string name, int width, int height)
        {
            Name = name;
            Width = width;
            Height = height;
        }

        public string Name { get; }

        /// <summary>Size of the view on screen, in pixels; sets the exported image's ratio.</summary>
        public int Width { get; }

        public int Height { get; }
    }

    public class Document
    {
        public Document(View activeView)
        {
            ActiveView = activeView;
        }

        public View ActiveView { get; }

        /// <summary>
        /// Writes the active view to options.FilePath as a PNG (the extension added) with the
        /// longer side options.PixelSize pixels wide.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.FilePath)) throw new ArgumentException("FilePath is empty.");
            var view = ActiveView ?? throw new InvalidOperationException("The document has no active view.");

            var scale = options.PixelSize / (double)Math.Max(view.Width, view.Height);
            var width = Math.Max(1, (int)Math.Round(view.Width * scale));
            var height = Math.Max(1, (int)Math.Round(view.Height * scale));

            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                bitmap.Save(Path.ChangeExtension(options.FilePath, ".png"), ImageFormat.Png);
            }
        }
    }

    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
    }

    public enum ExportRange
    {
        VisibleRegionOfCurrentView
    }

    public enum ZoomFitType
    {
        FitToPage
    }

    public enum ImageFileType
    {
        PNG
    }

    /// <summary>The elements a command may hand back to the host; the plug-in leaves it empty.</summary>
    public class ElementSet : List<object>
    {
    }
}
