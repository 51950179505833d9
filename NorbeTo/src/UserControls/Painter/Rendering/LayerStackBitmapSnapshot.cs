/*
 * Pairs a stack's pixel size and DPI with its array of layer items.
 */
namespace NorbeTo.UserControls.Painter.Rendering;

internal readonly record struct LayerStackBitmapSnapshot(
    int Width,
    int Height,
    double DpiX,
    double DpiY,
    LayerStackBitmapItem[] Layers);
