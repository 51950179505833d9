/*
 * Keeps a soft-brush layer as a premultiplied BGRA byte buffer, mirrored into a WriteableBitmap,
 * with both held on the shared PainterSession, and stamps a cached alpha mask into it along mouse
 * paths. A stroke runs BeginStroke, then ContinueStroke on each move, then CompleteStroke. Each
 * step stamps into the buffer, marks touched tiles and, while drawing, records before/after pixel
 * changes; Flush then copies only the dirty rectangle to the bitmap. Initialize must run first,
 * since most members return early while the buffer or bitmap is null. A Control-gated right-drag
 * mode changes brush size and hardness behind an ellipse preview, and timing counters are gathered
 * only when PainterDebug.Enabled.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application;

/// <summary>
/// Holds no pixel state of its own: buffer, bitmap, tile set, stroke flags and counters all live on
/// the session, so anything sharing that session sees the same layer.
/// </summary>
internal sealed class SoftBrushSurface
{
    private readonly PainterSession _session;
    /// <summary>
    /// Edge length in pixels of the tiles used to track which parts of the layer hold paint and to
    /// cut snapshots into pieces.
    /// </summary>
    private readonly int _tileSize;
    /// <summary>
    /// Lower bound handed to SoftBrushEngine.ResolveSpacing whenever dab spacing is resolved.
    /// </summary>
    private readonly double _minimumSpacing;

    public SoftBrushSurface(PainterSession session, int tileSize, double minimumSpacing)
    {
        _session = session;
        _tileSize = tileSize;
        _minimumSpacing = minimumSpacing;
    }

    public WriteableBitmap? Bitmap => _session.LayerPixelsBitmap;

    /// <summary>
    /// Gate for strokes and adjustments; both the bitmap and the byte buffer must exist.
    /// </summary>
    public bool HasSurface => _session.LayerPixelsBitmap is not null && _session.LayerPixels is not null;

    /// <summary>
    /// Set true by any stamp that overlaps the canvas; it is recomputed from the tile set only by
    /// RefreshHasPixels.
    /// </summary>
    public bool HasPixels => _session.HasLayerPixels;

    public bool IsAdjusting => _session.IsSoftBrushAdjusting;

    public void Initialize(int width, int height, double dpiX, double dpiY)
    {
        _session.LayerPixelsBitmap = new WriteableBitmap(
            width,
            height,
            dpiX,
            dpiY,
            PixelFormats.Pbgra32,
            null);
        // Pbgra32 is four bytes per pixel and no row padding is added, so a 1000-pixel-wide layer
        // has a 4000-byte stride; at height 500 the buffer is 2,000,000 bytes.
        _session.LayerPixelsStride = width * 4;
        _session.LayerPixels = new byte[height * _session.LayerPixelsStride];
        // Ceiling division gives the tile columns, e.g. width 1000 with tile size 256 gives
        // (1000+255)/256 = 4; Max keeps at least one column for a zero width.
        _session.LayerPixelTilesX = Math.Max(1, (width + _tileSize - 1) / _tileSize);
        // A fresh buffer is all zero, so the tile set and the pixel flag are reset to match it.
        _session.NonEmptyLayerPixelTiles.Clear();
        _session.HasLayerPixels = false;
    }

    public void Clear()
    {
        if (_session.LayerPixels is null || _session.LayerPixelsBitmap is null)
        {
            return;
        }

        // Zero bytes are fully transparent in premultiplied BGRA; the whole bitmap is then
        // rewritten so the display matches the emptied buffer.
        Array.Clear(_session.LayerPixels);
        _session.NonEmptyLayerPixelTiles.Clear();
        _session.HasLayerPixels = false;
        _session.LayerPixelsBitmap.WritePixels(
            new Int32Rect(0, 0, _session.LayerPixelsBitmap.PixelWidth, _session.LayerPixelsBitmap.PixelHeight),
            _session.LayerPixels,
            _session.LayerPixelsStride,
            0);
    }

    public void Restore(PainterLayerPixels? snapshot)
    {
        if (_session.LayerPixelsBitmap is null || _session.LayerPixels is null)
        {
            return;
        }

        // The engine fills the buffer and the tile set from the snapshot and reports whether any
        // pixels exist; when it reports failure, Clear leaves the layer empty instead.
        if (!SoftBrushEngine.TryRestoreLayerPixels(
                snapshot,
                _session.LayerPixelsBitmap.PixelWidth,
                _session.LayerPixelsBitmap.PixelHeight,
                _session.LayerPixels,
                _session.LayerPixelsStride,
                _session.NonEmptyLayerPixelTiles,
                _tileSize,
                _session.LayerPixelTilesX,
                out var hasPixels))
        {
            Clear();
            return;
        }

        _session.HasLayerPixels = hasPixels;
        // A restore can change any pixel, so the full bitmap is uploaded rather than a dirty
        // rectangle.
        _session.LayerPixelsBitmap.WritePixels(
            new Int32Rect(0, 0, _session.LayerPixelsBitmap.PixelWidth, _session.LayerPixelsBitmap.PixelHeight),
            _session.LayerPixels,
            _session.LayerPixelsStride,
            0);
    }

    public PainterLayerPixels? CaptureSnapshot()
    {
        // An empty layer yields null rather than a snapshot with no tiles.
        if (_session.LayerPixelsBitmap is null || _session.LayerPixels is null || !_session.HasLayerPixels)
        {
            return null;
        }

        // Timestamps are only taken in debug mode, so normal use skips the Stopwatch call.
        var snapshotStart = PainterDebug.Enabled ? Stopwatch.GetTimestamp() : 0;
        var tiles = CaptureTiles();
        PainterDebug.Write(() =>
        {
            var bytes = tiles.Sum(tile => tile.Pixels.Length);
            return $"[Painter][SoftBrush] Capture tiled snapshot ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - snapshotStart):0.###} image={_session.LayerPixelsBitmap.PixelWidth}x{_session.LayerPixelsBitmap.PixelHeight} tiles={tiles.Length} bytes={bytes} hasPixels={_session.HasLayerPixels}";
        });

        // The snapshot keeps only the non-empty tiles plus the size, stride and tile size needed
        // to rebuild the full buffer.
        return new PainterLayerPixels(
            _session.LayerPixelsBitmap.PixelWidth,
            _session.LayerPixelsBitmap.PixelHeight,
            _session.LayerPixelsStride,
            _tileSize,
            tiles,
            _session.HasLayerPixels);
    }

    public byte[] CapturePixels(Int32Rect rect)
    {
        return SoftBrushEngine.CapturePixels(_session.LayerPixels, _session.LayerPixelsStride, rect);
    }

    public void WritePixels(Int32Rect rect, byte[] pixels)
    {
        if (_session.LayerPixels is null || _session.LayerPixelsBitmap is null || rect.IsEmpty || pixels.Length == 0)
        {
            return;
        }

        // Writes into the buffer first, then re-evaluates tile occupancy for that area, then
        // uploads just that rectangle from the buffer.
        SoftBrushEngine.WritePixels(_session.LayerPixels, _session.LayerPixelsStride, rect, pixels);
        UpdateTilesForRect(rect);
        // The source offset points at the rectangle's first byte, e.g. a rect at (10,5) with
        // stride 4000 starts at 5*4000 + 10*4 = 20040.
        _session.LayerPixelsBitmap.WritePixels(rect, _session.LayerPixels, _session.LayerPixelsStride, rect.Y * _session.LayerPixelsStride + rect.X * 4);
    }

    public void RefreshHasPixels()
    {
        // WritePixels updates tiles but not HasLayerPixels, so callers use this to derive the flag
        // from the tile set afterwards.
        _session.HasLayerPixels = _session.NonEmptyLayerPixelTiles.Count > 0;
    }

    public double ResolveSpacing(double size, double spacing)
    {
        return SoftBrushEngine.ResolveSpacing(size, spacing, _minimumSpacing);
    }

    public Int32Rect StampLine(Point from, Point to, double size, double spacing, double hardness, Color color, bool captureHistory)
    {
        var delta = to - from;
        var distance = delta.Length;
        // Segments shorter than 0.001 stamp nothing and leave the carried distance unchanged.
        if (distance < 0.001)
        {
            return Int32Rect.Empty;
        }

        var direction = delta;
        direction.Normalize();
        var spacingInPixels = ResolveSpacing(size, spacing);
        // The carry is the distance already travelled since the last dab, so the first dab falls
        // at spacing minus carry. With spacing 10, carry 4 and a 25-long segment, dabs land at 6
        // and 16; the loop stops at 26, and the carry becomes 25 - 16 = 9, so the next segment's
        // first dab is 1 along it.
        var nextDistance = spacingInPixels - _session.SoftBrushDistanceCarry;
        var dirtyRect = Int32Rect.Empty;

        while (nextDistance <= distance)
        {
            var point = from + direction * nextDistance;
            // Unioning each dab's rectangle lets one Flush cover every dab on this segment.
            dirtyRect = SoftBrushEngine.UnionDirtyRects(dirtyRect, Stamp(point, size, hardness, color, captureHistory));
            nextDistance += spacingInPixels;
        }

        _session.SoftBrushDistanceCarry = distance - (nextDistance - spacingInPixels);
        if (_session.SoftBrushDistanceCarry < 0)
        {
            _session.SoftBrushDistanceCarry = 0;
        }

        return dirtyRect;
    }

    public Int32Rect Stamp(Point center, double size, double hardness, Color color, bool captureHistory)
    {
        if (_session.LayerPixelsBitmap is null || _session.LayerPixels is null)
        {
            return Int32Rect.Empty;
        }

        var debugEnabled = PainterDebug.Enabled;
        var stampStart = debugEnabled ? Stopwatch.GetTimestamp() : 0;
        // The mask is cached on the session and swapped only when size, hardness or alpha change;
        // the colour's alpha is baked into the mask values.
        var mask = GetMask(size, hardness, color.A);
        var radius = mask.Radius;
        // Floor keeps the mask's top-left correct for negative coordinates; e.g. centre x 10.3
        // with radius 5 gives maskLeft 5.
        var maskLeft = (int)Math.Floor(center.X - radius);
        var maskTop = (int)Math.Floor(center.Y - radius);

        // Clips the mask rectangle to the bitmap bounds; a dab entirely off-canvas yields an empty
        // rect and records nothing.
        var left = Math.Max(0, maskLeft);
        var top = Math.Max(0, maskTop);
        var right = Math.Min(_session.LayerPixelsBitmap.PixelWidth - 1, maskLeft + mask.Width - 1);
        var bottom = Math.Min(_session.LayerPixelsBitmap.PixelHeight - 1, maskTop + mask.Height - 1);

        if (left > right || top > bottom)
        {
            return Int32Rect.Empty;
        }

        var dirtyRect = new Int32Rect(left, top, right - left + 1, bottom - top + 1);
        // Before-pixels must be copied ahead of blending so the history change can restore them.
        var beforePixels = captureHistory ? CapturePixels(dirtyRect) : Array.Empty<byte>();
        var touchedPixels = 0;

        // Offsets skip mask columns and rows hanging off the left or top edge, e.g. maskLeft -3
        // clips to left 0 with offset 3.
        var maskOffsetX = left - maskLeft;
        var maskOffsetY = top - maskTop;

        for (var y = top; y <= bottom; y++)
        {
            var pixelRow = y * _session.LayerPixelsStride;
            // Index of the first mask value for this row in the row-major mask array; the inner
            // loop then advances it one value per pixel.
            var alphaRow = (maskOffsetY + y - top) * mask.Width + maskOffsetX;
            for (var x = left; x <= right; x++)
            {
                var alpha = mask.Alpha[alphaRow++];
                if (alpha == 0)
                {
                    continue;
                }

                // Each pixel starts at byte pixelRow + x*4 in the buffer.
                SoftBrushEngine.BlendPixel(_session.LayerPixels, pixelRow + x * 4, color, alpha);
                if (debugEnabled)
                {
                    touchedPixels++;
                }
            }
        }

        // Any dab overlapping the canvas marks the layer as having pixels, and its rectangle's
        // tiles are only added here, never removed.
        _session.HasLayerPixels = true;
        AddTilesForRect(dirtyRect);

        if (captureHistory)
        {
            // One change is recorded per dab, so a stroke collects many overlapping records in
            // stamping order.
            _session.SoftBrushStrokeChanges.Add(new BitmapPixelChange(dirtyRect, beforePixels, CapturePixels(dirtyRect)));
        }

        if (debugEnabled)
        {
            var stampTicks = Stopwatch.GetTimestamp() - stampStart;
            _session.SoftBrushStrokeStampTicks += stampTicks;
            _session.SoftBrushStrokeStampCount++;
            _session.SoftBrushStrokeDirtyArea += GetRectArea(dirtyRect);
            _session.SoftBrushStrokeTouchedPixels += touchedPixels;
            var stampMs = TicksToMilliseconds(stampTicks);
            // Dabs taking 8 ms or more are logged individually.
            if (stampMs >= 8)
            {
                PainterDebug.Write(() => $"[Painter][SoftBrush] Slow stamp ms={stampMs:0.###} rect={FormatRect(dirtyRect)} rectArea={GetRectArea(dirtyRect)} touchedPixels={touchedPixels} radius={radius:0.##}");
            }
        }

        return dirtyRect;
    }

    public SoftBrushMaskData GetMask(double size, double hardness, byte alpha)
    {
        var maskStart = PainterDebug.Enabled ? Stopwatch.GetTimestamp() : 0;
        var previousMask = _session.SoftBrushMask;
        _session.SoftBrushMask = SoftBrushEngine.GetMask(previousMask, size, hardness, alpha);
        // A new reference means the engine built a fresh mask, so only then is build time logged.
        if (!ReferenceEquals(previousMask, _session.SoftBrushMask))
        {
            PainterDebug.Write(() => $"[Painter][SoftBrush] Build mask ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - maskStart):0.###} size={_session.SoftBrushMask.Size:0.##} hardness={hardness:0.##} radius={_session.SoftBrushMask.Radius:0.##} mask={_session.SoftBrushMask.Width}x{_session.SoftBrushMask.Height} activePixels={_session.SoftBrushMask.ActivePixels}");
        }

        return _session.SoftBrushMask;
    }

    public void Flush(Int32Rect dirtyRect)
    {
        if (_session.LayerPixelsBitmap is null || _session.LayerPixels is null || dirtyRect.IsEmpty)
        {
            return;
        }

        var debugEnabled = PainterDebug.Enabled;
        var flushStart = debugEnabled ? Stopwatch.GetTimestamp() : 0;
        // Row byte width of the dirty rect, used only for the debug byte count.
        var rectStride = dirtyRect.Width * 4;
        var offset = dirtyRect.Y * _session.LayerPixelsStride + dirtyRect.X * 4;
        // Stamps only change the buffer; this upload is what makes them visible, reading the rect
        // straight out of the full buffer by offset.
        _session.LayerPixelsBitmap.WritePixels(dirtyRect, _session.LayerPixels, _session.LayerPixelsStride, offset);

        if (debugEnabled)
        {
            var flushTicks = Stopwatch.GetTimestamp() - flushStart;
            _session.SoftBrushStrokeFlushTicks += flushTicks;
            _session.SoftBrushStrokeFlushCount++;
            _session.SoftBrushStrokeFlushBytes += dirtyRect.Height * rectStride;
            var flushMs = TicksToMilliseconds(flushTicks);
            if (flushMs >= 8)
            {
                PainterDebug.Write(() => $"[Painter][SoftBrush] Slow flush ms={flushMs:0.###} rect={FormatRect(dirtyRect)} bytes={dirtyRect.Height * rectStride}");
            }
        }
    }

    public BitmapSource? CloneBitmap()
    {
        // Returns null when the layer holds no pixels.
        if (_session.LayerPixelsBitmap is null || _session.LayerPixels is null || !_session.HasLayerPixels)
        {
            return null;
        }

        var cloneStart = PainterDebug.Enabled ? Stopwatch.GetTimestamp() : 0;
        var source = SoftBrushEngine.CloneBitmap(_session.LayerPixelsBitmap, _session.LayerPixels, _session.LayerPixelsStride);
        PainterDebug.Write(() => $"[Painter][SoftBrush] Clone bitmap ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - cloneStart):0.###} image={_session.LayerPixelsBitmap.PixelWidth}x{_session.LayerPixelsBitmap.PixelHeight} bytes={_session.LayerPixels.Length}");
        return source;
    }

    public bool TryCapturePixels(out byte[] pixels, out int width, out int height, out int stride, out double dpiX, out double dpiY)
    {
        var captureStart = PainterDebug.Enabled ? Stopwatch.GetTimestamp() : 0;
        if (!SoftBrushEngine.TryCapturePixels(_session.LayerPixelsBitmap, _session.LayerPixels, _session.LayerPixelsStride, out pixels, out width, out height, out stride, out dpiX, out dpiY))
        {
            return false;
        }

        if (PainterDebug.Enabled)
        {
            // Out parameters cannot be used inside a lambda, so their values are copied to locals
            // for the log message.
            var capturedWidth = width;
            var capturedHeight = height;
            var capturedBytes = pixels.Length;
            PainterDebug.Write(() => $"[Painter][SoftBrush] Capture pixels ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - captureStart):0.###} image={capturedWidth}x{capturedHeight} bytes={capturedBytes}");
        }

        return true;
    }

    public void BeginStroke(MouseButtonEventArgs e, SoftBrushInteractionContext context)
    {
        if (!HasSurface)
        {
            return;
        }

        // Set before the first dab because the private Stamp overload passes this flag as
        // captureHistory, so the opening dab is recorded too.
        _session.IsSoftBrushDrawing = true;
        _session.SoftBrushLastPoint = e.GetPosition(context.SoftBrushLayer);
        // Resetting the carry makes spacing restart from this first dab instead of continuing the
        // previous stroke's remainder.
        _session.SoftBrushDistanceCarry = 0;
        _session.SoftBrushStrokeChanges.Clear();
        ResetDiagnostics();
        if (PainterDebug.Enabled)
        {
            _session.SoftBrushStrokeStopwatch.Restart();
        }

        // Capturing the mouse keeps move and release events arriving when the pointer leaves the
        // control.
        context.Ink.CaptureMouse();
        var dirtyRect = Stamp(context, _session.SoftBrushLastPoint);
        Flush(dirtyRect);
        PainterDebug.Write(() => $"[Painter][SoftBrush] Start image={Bitmap?.PixelWidth}x{Bitmap?.PixelHeight} size={context.Size:0.##} hardness={context.Hardness:0.##} spacing={context.Spacing:0.##} dpi={Bitmap?.DpiX:0.##}x{Bitmap?.DpiY:0.##}");
        e.Handled = true;
    }

    public void ContinueStroke(MouseEventArgs e, SoftBrushInteractionContext context)
    {
        // Moves with the left button up are ignored, as are moves outside a stroke.
        if (!_session.IsSoftBrushDrawing || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var debugEnabled = PainterDebug.Enabled;
        var moveStart = debugEnabled ? Stopwatch.GetTimestamp() : 0;
        var point = e.GetPosition(context.SoftBrushLayer);
        var beforeStampCount = debugEnabled ? _session.SoftBrushStrokeStampCount : 0;
        var dirtyRect = StampLine(context, _session.SoftBrushLastPoint, point);
        // Updated after stamping so the next segment starts here; leftover spacing travels via the
        // carry.
        _session.SoftBrushLastPoint = point;
        Flush(dirtyRect);
        if (debugEnabled)
        {
            var moveTicks = Stopwatch.GetTimestamp() - moveStart;
            _session.SoftBrushStrokeMoveTicks += moveTicks;
            _session.SoftBrushStrokeMoveEvents++;
            var moveMs = TicksToMilliseconds(moveTicks);
            var stamps = _session.SoftBrushStrokeStampCount - beforeStampCount;
            // Mouse moves taking 16 ms or more are logged.
            if (moveMs >= 16)
            {
                PainterDebug.Write(() => $"[Painter][SoftBrush] Slow move ms={moveMs:0.###} stamps={stamps} dirty={FormatRect(dirtyRect)} dirtyArea={GetRectArea(dirtyRect)} totalMoves={_session.SoftBrushStrokeMoveEvents}");
            }
        }

        e.Handled = true;
    }

    public void CompleteStroke(MouseButtonEventArgs e, SoftBrushInteractionContext context)
    {
        if (!_session.IsSoftBrushDrawing)
        {
            return;
        }

        // Stamps the final segment only if the args still report the left button pressed.
        ContinueStroke(e, context);
        _session.IsSoftBrushDrawing = false;
        _session.SoftBrushDistanceCarry = 0;
        context.Ink.ReleaseMouseCapture();
        // ToArray copies the list, so clearing it at the next BeginStroke does not affect what was
        // committed.
        context.CommitLayerPixels(_session.SoftBrushStrokeChanges.ToArray());
        if (PainterDebug.Enabled)
        {
            _session.SoftBrushStrokeStopwatch.Stop();
            PainterDebug.Write(() => $"[Painter][SoftBrush] Complete totalMs={_session.SoftBrushStrokeStopwatch.Elapsed.TotalMilliseconds:0.###} moves={_session.SoftBrushStrokeMoveEvents} stamps={_session.SoftBrushStrokeStampCount} stampMs={TicksToMilliseconds(_session.SoftBrushStrokeStampTicks):0.###} flushes={_session.SoftBrushStrokeFlushCount} flushMs={TicksToMilliseconds(_session.SoftBrushStrokeFlushTicks):0.###} moveMs={TicksToMilliseconds(_session.SoftBrushStrokeMoveTicks):0.###} dirtyArea={_session.SoftBrushStrokeDirtyArea} touchedPixels={_session.SoftBrushStrokeTouchedPixels} flushMB={_session.SoftBrushStrokeFlushBytes / 1024d / 1024d:0.###}");
        }

        e.Handled = true;
    }

    public bool BeginAdjustment(MouseButtonEventArgs e, SoftBrushInteractionContext context)
    {
        // Only starts when Control is held and the surface exists; false tells the caller to
        // handle the press some other way.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || !HasSurface)
        {
            return false;
        }

        _session.IsSoftBrushAdjusting = true;
        // Drag deltas are measured in scroller coordinates, while the preview is anchored in layer
        // coordinates at the press point and stays there for the whole drag.
        _session.SoftBrushAdjustmentStartPoint = e.GetPosition(context.PainterScroller);
        _session.SoftBrushAdjustmentPreviewCenter = e.GetPosition(context.SoftBrushLayer);
        // Starting values are kept so each update computes from the press point, not cumulatively
        // from the last move.
        _session.SoftBrushAdjustmentStartSize = context.Size;
        _session.SoftBrushAdjustmentStartHardness = context.Hardness;
        _session.SoftBrushAdjustmentDebugMoveCount = 0;
        context.Ink.CaptureMouse();
        context.RefreshCursor();
        UpdateAdjustmentPreview(context, _session.SoftBrushAdjustmentPreviewCenter);
        if (PainterDebug.Enabled && context.HasActiveLayerMasks())
        {
            PainterDebug.Write(() => $"[Painter][SoftBrushAdjust][Begin] activeMasks={context.CountActiveLayerMasks()} startPoint={PainterMaskController.FormatPoint(_session.SoftBrushAdjustmentStartPoint)} previewCenter={PainterMaskController.FormatPoint(_session.SoftBrushAdjustmentPreviewCenter)} size={context.Size:0.##} hardness={context.Hardness:0.##} scale={context.EffectiveViewScale:0.####} preview={DescribeAdjustmentPreview(context)}");
        }
        e.Handled = true;
        return true;
    }

    public bool UpdateAdjustment(MouseEventArgs e, SoftBrushInteractionContext context)
    {
        if (!_session.IsSoftBrushAdjusting)
        {
            return false;
        }

        // Releasing the right button ends the adjustment on the next move.
        if (e.RightButton != MouseButtonState.Pressed)
        {
            CompleteAdjustment(e, context);
            return true;
        }

        var point = e.GetPosition(context.PainterScroller);
        var deltaX = point.X - _session.SoftBrushAdjustmentStartPoint.X;
        var deltaY = point.Y - _session.SoftBrushAdjustmentStartPoint.Y;

        // Horizontal travel is divided by view scale so size follows the pointer in layer pixels:
        // scale 2, start 50, dx 40 gives 70; Max avoids dividing by zero, and the result is
        // clamped to 1–1500.
        context.Size = Math.Clamp(_session.SoftBrushAdjustmentStartSize + (deltaX / Math.Max(context.EffectiveViewScale, 0.001)), 1, 1500);
        // Dragging up raises hardness by half a point per unit, e.g. dy -20 adds 10, clamped to
        // 0–100.
        context.Hardness = Math.Clamp(_session.SoftBrushAdjustmentStartHardness - (deltaY * 0.5), 0, 100);
        UpdateAdjustmentPreview(context, _session.SoftBrushAdjustmentPreviewCenter);
        if (PainterDebug.Enabled)
        {
            _session.SoftBrushAdjustmentDebugMoveCount++;
        }
        // Logs the first move and every fifth after it.
        if (PainterDebug.Enabled && context.HasActiveLayerMasks() && (_session.SoftBrushAdjustmentDebugMoveCount == 1 || _session.SoftBrushAdjustmentDebugMoveCount % 5 == 0))
        {
            PainterDebug.Write(() => $"[Painter][SoftBrushAdjust][Move] activeMasks={context.CountActiveLayerMasks()} move={_session.SoftBrushAdjustmentDebugMoveCount} delta={deltaX:0.##},{deltaY:0.##} size={context.Size:0.##} hardness={context.Hardness:0.##} preview={DescribeAdjustmentPreview(context)} canvas={context.SoftBrushPreviewCanvas.ActualWidth:0.##}x{context.SoftBrushPreviewCanvas.ActualHeight:0.##}");
        }
        e.Handled = true;
        return true;
    }

    public bool CompleteAdjustment(MouseEventArgs e, SoftBrushInteractionContext context)
    {
        if (!_session.IsSoftBrushAdjusting)
        {
            return false;
        }

        _session.IsSoftBrushAdjusting = false;
        context.AdjustmentPreview.Visibility = Visibility.Collapsed;
        if (context.Ink.IsMouseCaptured)
        {
            context.Ink.ReleaseMouseCapture();
        }

        context.RefreshCursor();
        if (PainterDebug.Enabled && context.HasActiveLayerMasks())
        {
            PainterDebug.Write(() => $"[Painter][SoftBrushAdjust][Complete] activeMasks={context.CountActiveLayerMasks()} moves={_session.SoftBrushAdjustmentDebugMoveCount} size={context.Size:0.##} hardness={context.Hardness:0.##} preview={DescribeAdjustmentPreview(context)}");
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Same teardown as CompleteAdjustment but without event args, logging or marking anything
    /// handled; Size and Hardness keep their adjusted values.
    /// </summary>
    public void CancelAdjustment(SoftBrushInteractionContext context)
    {
        if (!_session.IsSoftBrushAdjusting)
        {
            return;
        }

        _session.IsSoftBrushAdjusting = false;
        context.AdjustmentPreview.Visibility = Visibility.Collapsed;
        if (context.Ink.IsMouseCaptured)
        {
            context.Ink.ReleaseMouseCapture();
        }

        context.RefreshCursor();
    }

    /// <summary>
    /// Per-stroke counters, zeroed by BeginStroke before any dab is timed.
    /// </summary>
    public void ResetDiagnostics()
    {
        _session.SoftBrushStrokeMoveEvents = 0;
        _session.SoftBrushStrokeStampCount = 0;
        _session.SoftBrushStrokeFlushCount = 0;
        _session.SoftBrushStrokeStampTicks = 0;
        _session.SoftBrushStrokeFlushTicks = 0;
        _session.SoftBrushStrokeMoveTicks = 0;
        _session.SoftBrushStrokeDirtyArea = 0;
        _session.SoftBrushStrokeTouchedPixels = 0;
        _session.SoftBrushStrokeFlushBytes = 0;
    }

    private PainterLayerPixelTile[] CaptureTiles()
    {
        if (_session.LayerPixelsBitmap is null || _session.LayerPixels is null || _session.NonEmptyLayerPixelTiles.Count == 0)
        {
            return Array.Empty<PainterLayerPixelTile>();
        }

        return SoftBrushEngine.CaptureTiles(
            _session.LayerPixels,
            _session.LayerPixelsBitmap.PixelWidth,
            _session.LayerPixelsBitmap.PixelHeight,
            _session.LayerPixelsStride,
            _tileSize,
            _session.LayerPixelTilesX,
            _session.NonEmptyLayerPixelTiles);
    }

    private void AddTilesForRect(Int32Rect rect)
    {
        SoftBrushEngine.AddTilesForRect(
            _session.NonEmptyLayerPixelTiles,
            rect,
            _tileSize,
            _session.LayerPixelTilesX);
    }

    /// <summary>
    /// Unlike AddTilesForRect, this hands the engine the pixel buffer, so occupancy can be judged
    /// from the written content.
    /// </summary>
    private void UpdateTilesForRect(Int32Rect rect)
    {
        if (_session.LayerPixelsBitmap is null)
        {
            return;
        }

        SoftBrushEngine.UpdateTilesForRect(
            _session.LayerPixels,
            _session.LayerPixelsBitmap.PixelWidth,
            _session.LayerPixelsBitmap.PixelHeight,
            _session.LayerPixelsStride,
            _session.NonEmptyLayerPixelTiles,
            rect,
            _tileSize,
            _session.LayerPixelTilesX);
    }

    /// <summary>
    /// Both wrappers pass IsSoftBrushDrawing as captureHistory, so history is only recorded during
    /// an active stroke.
    /// </summary>
    private Int32Rect StampLine(SoftBrushInteractionContext context, Point from, Point to)
    {
        return StampLine(from, to, context.Size, context.Spacing, context.Hardness, context.Color, _session.IsSoftBrushDrawing);
    }

    private Int32Rect Stamp(SoftBrushInteractionContext context, Point center)
    {
        return Stamp(center, context.Size, context.Hardness, context.Color, _session.IsSoftBrushDrawing);
    }

    private static void UpdateAdjustmentPreview(SoftBrushInteractionContext context, Point center)
    {
        // At least one unit wide, and offset by half the size so the ellipse is centred on the
        // point.
        var size = Math.Max(1, context.Size);
        context.AdjustmentPreview.Width = size;
        context.AdjustmentPreview.Height = size;
        Canvas.SetLeft(context.AdjustmentPreview, center.X - (size / 2.0));
        Canvas.SetTop(context.AdjustmentPreview, center.Y - (size / 2.0));
        var color = context.Color;
        // The transparent end keeps the brush RGB so the gradient fades the colour out rather than
        // blending toward black.
        var transparentColor = Color.FromArgb(0, color.R, color.G, color.B);
        var opaqueColor = Color.FromArgb(byte.MaxValue, color.R, color.G, color.B);
        // Hardness 0–100 becomes the fraction of radius drawn solid, e.g. 60 gives a solid core to
        // 0.6 then a fade; the 0.98 cap keeps a thin fade at full hardness.
        var innerRadius = Math.Clamp(context.Hardness / 100.0, 0, 0.98);
        context.AdjustmentPreview.Fill = new RadialGradientBrush
        {
            GradientStops = new GradientStopCollection
            {
                new GradientStop(opaqueColor, 0.0),
                new GradientStop(opaqueColor, innerRadius),
                new GradientStop(transparentColor, 1.0)
            }
        };
        context.AdjustmentPreview.Visibility = Visibility.Visible;
    }

    private static string DescribeAdjustmentPreview(SoftBrushInteractionContext context)
    {
        return $"ellipse={context.AdjustmentPreview.Width:0.##}x{context.AdjustmentPreview.Height:0.##} left={Canvas.GetLeft(context.AdjustmentPreview):0.##} top={Canvas.GetTop(context.AdjustmentPreview):0.##} visibility={context.AdjustmentPreview.Visibility}";
    }

    private static double TicksToMilliseconds(long ticks)
    {
        // Stopwatch ticks are not TimeSpan ticks, so Frequency is used: at 10,000,000 ticks per
        // second, 50,000 ticks is 5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    private static long GetRectArea(Int32Rect rect)
    {
        // Multiplying as long avoids int overflow for very large rectangles.
        return rect.IsEmpty ? 0 : (long)rect.Width * rect.Height;
    }

    private static string FormatRect(Int32Rect rect)
    {
        return rect.IsEmpty ? "empty" : $"{rect.X},{rect.Y},{rect.Width}x{rect.Height}";
    }
}
