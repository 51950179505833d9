/*
 * Declares immutable record types that PainterView uses to pass bitmaps, mask alpha bytes and
 * version numbers between its steps. It also declares that PainterView implements
 * IPainterHistoryTarget.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using NorbeTo.Services.Generation;
using NorbeTo.UserControls.Painter.History.Commands;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Wpf.Ui.Controls;


namespace NorbeTo.UserControls.Painter;

public partial class PainterView : IPainterHistoryTarget
{
    private readonly partial record struct CubicSplit;

    /// <summary>
    /// Pairs a mask key with the shape mask value recorded before an edit.
    /// </summary>
    private sealed record ShapeMaskSettingsEdit(string MaskKey, PainterShapeMask Before);

    /// <summary>
    /// Bundles three bitmaps so a single save returns all of them together.
    /// </summary>
    public sealed record PainterSaveResult(BitmapSource Original, BitmapSource InkOnly, BitmapSource Combined);
    /// <summary>
    /// Carries a shape mask render's alpha bytes, preview and combined mask, with a separate tick
    /// count for each of the three stages.
    /// </summary>
    private sealed record ShapeMaskRenderResult(
        byte[] Alpha,
        BitmapSource Preview,
        PrecomputedCombinedShapeMask CombinedMask,
        long AlphaTicks,
        long PreviewTicks,
        long CombineTicks);

    /// <summary>
    /// Keeps the mask version next to the bitmap so it can be compared with the current mask
    /// version.
    /// </summary>
    private sealed record PrecomputedCombinedShapeMask(BitmapSource Bitmap, int MaskVersion);

    /// <summary>
    /// Keeps alpha bytes with the width, height and DPI needed to interpret them, plus a version
    /// number.
    /// </summary>
    private sealed record LayerMaskRenderSnapshot(
        byte[] Alpha,
        int Width,
        int Height,
        int Version,
        double DpiX,
        double DpiY);

    /// <summary>
    /// Holds a base bitmap with its layer and shape masks, plus an array of stacked layers.
    /// </summary>
    private sealed record SelectedBitmapPixelStack(
        BitmapSource BaseBitmap,
        PainterLayerMask BaseMask,
        PainterShapeMask BaseShapeMask,
        SelectedBitmapPixelStackLayer[] Layers);
}
