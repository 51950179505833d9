namespace NorbeTo.UserControls.Painter.Application;

using System;
using System.Windows.Media.Imaging;

/// <summary>
/// 衣스飢션景socket특秊썹충넥몹긴뫘寧긍서돨焞좆퓻齡곤땡듐샌。
/// </summary>
internal sealed record ImageBaseImageChangedContext(
    Action<BitmapSource?> SetOriginalBitmap,
    Action<double, double> SetPainterDpi,
    Action<int, int> SetPainterPixelSize,
    Action ApplyPainterSurfaceSize,
    Action<BitmapSource?> SetDocumentSourceImage,
    Action UpdateViewScale,
    Action UpdateImageResolutionText,
    Action AutoSetBrushSizeForPainter,
    Action RestoreActiveDrawing,
    Action MarkDrawingDirty,
    Action PublishRenderDrawingCallback,
    Action RefreshLayerPreviews);
