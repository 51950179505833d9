/*
 * Bundles into one immutable record the WPF canvases and ink surface of a painter, the painter
 * bitmap's pixel size, and delegates for reading state, toggling visibility, handling layer masks
 * and refreshing visuals. The state queries are delegates, so each call returns the current value
 * rather than a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Application;

/// <summary>
/// Positional parameters become init-only properties, and record equality compares each canvas and
/// delegate member by member.
/// </summary>
internal sealed record LayerStackContext(
    Canvas ImageCanvas,
    Canvas AnnotationCanvas,
    Canvas DrawingLayersCanvas,
    FrameworkElement SoftBrushLayer,
    Canvas SoftBrushPreviewCanvas,
    Canvas MarqueCanvas,
    Canvas ShapeCanvas,
    Canvas SnapGuideCanvas,
    InkCanvas Ink,
    int PainterBitmapWidth,
    int PainterBitmapHeight,
    Func<bool> IsSelectedAreaActive,
    Func<bool> IsSoftBrushLayerVisible,
    Func<bool> IsDrawingInputSurfaceVisible,
    Action<bool> SetSoftBrushLayerVisible,
    Action<bool> SetDrawingInputSurfaceVisible,
    Func<ArrowTextItem?> PendingArrowText,
    Action<PainterLayerItem> SubscribeLayer,
    Action<PainterLayerItem> UnsubscribeLayer,
    Action UpdateLayerMaskEditingState,
    Func<PainterLayerItem, PainterLayerMask> GetOrCreateLayerMask,
    Func<PainterLayerItem, BitmapSource?> GetExistingLayerMaskPreview,
    Func<string, BitmapSource?> GetExistingShapeMaskPreview,
    Action ApplyLayerMasks,
    Action<IReadOnlyDictionary<string, int>> RefreshDrawingLayerVisuals,
    Action<bool> RefreshLayerPreviews,
    Action UpdateInstruction);
