/*
 * Bundles the image canvas, bitmap size, a deletion flag and delegates that read or replace the
 * source image and update masks and hit testing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed record ImageDocumentSourceContext(
    Canvas ImageCanvas,
    Func<ImageItem?> SourceImage,
    Action<ImageItem?> SetSourceImage,
    bool CanDeleteSourceImage,
    int PainterBitmapWidth,
    int PainterBitmapHeight,
    Action<string> RemoveLayerMask,
    Action SyncImageHitTesting);
