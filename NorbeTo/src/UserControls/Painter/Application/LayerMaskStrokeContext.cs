/*
 * Carries the soft brush's colour, size and hardness and the view scale, with callbacks for mouse
 * capture, mask lookup, brush spacing, target lookup and description, pixel commits and preview
 * refresh, so layer-mask stroke code can paint without holding painter state.
 */
using System;
using System.Windows;
using System.Windows.Media;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed record LayerMaskStrokeContext(
    Color SoftBrushColor,
    double SoftBrushSize,
    double SoftBrushHardness,
    double EffectiveViewScale,
    Action CaptureMouse,
    Action ReleaseMouse,
    Func<double, SoftBrushMaskData> GetSoftBrushMask,
    Func<double> ResolveSoftBrushSpacing,
    Action<PainterLayerItem, Int32Rect?> EnsureBrush,
    Func<PainterLayerItem, string> DescribeTarget,
    Func<PainterLayerItem, UIElement> GetTarget,
    Func<Int32Rect, string> FormatRect,
    Action<string, BitmapPixelChange[]> CommitPixels,
    Action RefreshPreview);
