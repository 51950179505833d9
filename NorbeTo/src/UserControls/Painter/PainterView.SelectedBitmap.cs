/*
 * Builds the bitmap of the active marquee or lasso selection that AI generation works on, and
 * draws that selection's outline on the marquee overlay. SetActiveMarqueSelection records the
 * selection, publishes its generation-sized width and height, and clears SelectedBitmap so the
 * image is made only when RenderSelectedBitmapForPreviewAsync asks for it. That request expands
 * and clamps the bounds, then CreateSelectedBitmapAsync picks the cheapest source: the cached
 * composite when nothing is unsaved, a per-layer pixel stack captured on the UI thread and blended
 * with Task.Run, or a live render of the region. It pads the result with white to the generation
 * size when needed. The stroke and annotation helpers render WPF visuals into crops placed in
 * document pixel coordinates.
 */
using Microsoft.Win32;
using NorbeTo.Services;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;
using NorbeTo.ViewModels;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;

namespace NorbeTo.UserControls.Painter
{
    public partial class PainterView : UserControl, IPainterHistoryTarget
    {
        private void SetActiveMarqueSelection(IReadOnlyList<Point> points, bool isRectangle)
        {
            // The overlay layer must exist before visuals are cleared or the new outline is added
            // to MarqueCanvas.
            EnsureMarqueOverlayLayer();

            PainterDebug.Write($"[Painter][Marque][SetActive][Begin] kind={(isRectangle ? "Rectangle" : "Lasso")} points={points.Count} {FormatMarqueVisualState()}");

            // Pending and active visuals are both removed first, so an earlier outline or pulse
            // shape is not left beside the new one.
            ClearPendingMarqueVisuals();
            ClearActiveMarqueVisuals();

            Rect bounds = GetPointsBounds(points);
            // A selection under one pixel in either direction is dropped after the old visuals
            // were cleared, so the earlier selection state stays as it was with nothing drawn for
            // it.
            if (bounds.Width < 1 || bounds.Height < 1)
            {
                PainterDebug.Write($"[Painter][Marque][SetActive][Rejected] bounds={FormatRect(bounds)} reason=too-small");
                return;
            }

            // The points are copied to an array so later changes to the caller's list cannot
            // change the stored selection.
            _activeMarqueSelectionPoints = points.ToArray();
            _activeMarqueSelectionBounds = bounds;
            _activeMarqueSelectionIsRectangle = isRectangle;
            // A new marquee selection is not tied to any layer from an earlier AI generation.
            _activeAiGenerationSelectionLayerId = null;
            _marqueSelectionState = MarqueSelectionState.Active;

            Rect aiGenerationBounds = GetAiGenerationRenderBounds(bounds);
            // SelectedBitmap is cleared instead of computed here, and
            // RenderSelectedBitmapForPreviewAsync fills it when needed. The published width and
            // height describe the expanded generation area, not the raw selection.
            SetCurrentValue(SelectedBitmapProperty, null);
            SetCurrentValue(SelectedAreaPixelWidthProperty, (int)Math.Round(aiGenerationBounds.Width));
            SetCurrentValue(SelectedAreaPixelHeightProperty, (int)Math.Round(aiGenerationBounds.Height));
            SetCurrentValue(IsSelectedAreaActiveProperty, true);

            // A Rectangle has no position of its own and is placed with Canvas.SetLeft/SetTop
            // below. A Polygon takes the points in document coordinates as they are.
            Shape outline = isRectangle
                ? new System.Windows.Shapes.Rectangle { Width = bounds.Width, Height = bounds.Height }
                : new System.Windows.Shapes.Polygon { Points = new PointCollection(points) };

            outline.Tag = "active";
            outline.Stroke = Brushes.Cyan;
            // The thickness is divided by the view scale so the outline stays about one screen
            // pixel wide. At scale 2 it is 0.5, and Math.Max keeps a zero scale from dividing by
            // zero.
            outline.StrokeThickness = 1.0 / Math.Max(EffectiveViewScale, 0.001);
            outline.StrokeDashArray = null;
            // An alpha of 13 out of 255 gives a faint cyan tint inside the selection.
            outline.Fill = new SolidColorBrush(Color.FromArgb(13, 0, 255, 255));
            outline.IsHitTestVisible = false;

            if (isRectangle)
            {
                Canvas.SetLeft(outline, bounds.Left);
                Canvas.SetTop(outline, bounds.Top);
            }

            MarqueCanvas.Children.Add(outline);

            PainterDebug.Write($"[Painter][Marque][SetActive][OutlineAdded] kind={(isRectangle ? "Rectangle" : "Lasso")} bounds={FormatRect(bounds)} children={MarqueCanvas.Children.Count} {FormatElementState(outline)}");
            // The shape is kept so later code can find the outline that the pulse animation
            // drives.
            _activeMarquePulseShape = outline;

            // The pulse starts at Loaded priority, after the outline has been added to the visual
            // tree. The log records whether it is loaded by then.
            Dispatcher.BeginInvoke(
                () =>
                {
                    PainterDebug.Write($"[Painter][Marque][ShapePulse][Start] targetLoaded={outline.IsLoaded} kind={(isRectangle ? "Rectangle" : "Lasso")} {FormatElementState(outline)}");
                    ShapePulseAnimator.Start(
                        outline,
                        points,
                        isRectangle,
                        EffectiveViewScale,
                        ShapePulseMode.Pulse);
                },
                System.Windows.Threading.DispatcherPriority.Loaded);

            PainterDebug.Write($"[Painter][Marque][SetActive][End] active={IsSelectedAreaActive} selectedBitmap=lazy {FormatMarqueVisualState()}");
        }

        private async Task<BitmapSource?> RenderSelectedBitmapForPreviewAsync()
        {
            // Without an active selection and stored points there is nothing to capture, so the
            // property is left as it is.
            if (!IsSelectedAreaActive || _activeMarqueSelectionPoints == null)
            {
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][LazyRejected] active={IsSelectedAreaActive} hasPoints={_activeMarqueSelectionPoints != null}");
                return null;
            }

            // The capture uses the expanded generation bounds, so it matches the
            // SelectedAreaPixelWidth and Height published when the selection was set.
            Rect selectedBitmapCaptureBounds = GetAiGenerationRenderBounds(_activeMarqueSelectionBounds);
            bool selectedRectangleImageBoundsChanged = true;
            BitmapSource? selected = await CreateSelectedBitmapAsync(
                    _activeMarqueSelectionPoints,
                    selectedBitmapCaptureBounds,
                    selectedRectangleImageBoundsChanged)
                .ConfigureAwait(true);
            SetCurrentValue(SelectedBitmapProperty, selected);

            PainterDebug.Write($"[Painter][Marque][SelectedBitmap][LazyApplied] bitmap={FormatBitmap(selected)}");
            return selected;
        }

        private Rect GetAiGenerationRenderBounds(Rect selectionBounds)
        {
            // The selection is grown by the AI margin and clamped to the painter bitmap, and the
            // resolver then gives the final bounds. SetActiveMarqueSelection and the lazy render
            // both call this, so both use the same size.
            Rect expanded = ExpandRect(selectionBounds, AiGenerationSelectionMarginPixels);
            Int32Rect clamped = ClampToBitmapBounds(expanded, PainterBitmapWidth, PainterBitmapHeight);
            return PainterAiGenerationBoundsResolver.Resolve(clamped, PainterBitmapWidth, PainterBitmapHeight);
        }

        private async Task<BitmapSource?> CreateSelectedBitmapAsync(
            IReadOnlyList<Point> points,
            Rect bounds,
            bool isRectangle)
        {
            long totalStart = Stopwatch.GetTimestamp();

            // Without a painter surface no source exists for any of the three capture paths.
            if (!HasPainterSurface)
            {
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][Rejected] reason=no-painter-surface bounds={FormatRect(bounds)}");
                return null;
            }

            // The bounds are clamped to whole pixels inside the painter bitmap. A region that lies
            // entirely outside it clamps to zero size and is rejected.
            Int32Rect pixelBounds = ClampToBitmapBounds(bounds, PainterBitmapWidth, PainterBitmapHeight);
            if (pixelBounds.Width <= 0 || pixelBounds.Height <= 0)
            {
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][Rejected] reason=empty-pixel-bounds bounds={FormatRect(bounds)} painter={PainterBitmapWidth}x{PainterBitmapHeight} pixelBounds={FormatInt32Rect(pixelBounds)}");
                return null;
            }

            // Unsaved drawing means CompositedBitmap may not match what is on screen, so it is
            // reused first only when the drawing is clean.
            bool wasDirty = HasUnsavedDrawing;
            PainterDebug.Write($"[Painter][Marque][SelectedBitmap][Plan] kind={(isRectangle ? "Rectangle" : "Lasso")} wasDirty={wasDirty} hasComposited={CompositedBitmap != null} bounds={FormatRect(bounds)} pixelBounds={FormatInt32Rect(pixelBounds)}");

            BitmapSource? selected = null;
            if (!wasDirty && CompositedBitmap != null)
            {
                long prepareStart = Stopwatch.GetTimestamp();
                // The composite is prepared before CreateSelectedBitmapFromSourceAsync uses it.
                // Here the crop and points stay in document coordinates, because the source covers
                // the whole painter bitmap.
                BitmapSource source = PrepareBitmapSourceForBackground(CompositedBitmap);
                long prepareTicks = Stopwatch.GetTimestamp() - prepareStart;
                selected = await CreateSelectedBitmapFromSourceAsync(
                        source,
                        pixelBounds,
                        points.ToArray(),
                        isRectangle,
                        bounds,
                        wasDirty,
                        reusedComposited: true)
                    .ConfigureAwait(true);
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][CompositedPath] prepareMs={TicksToMilliseconds(prepareTicks):0.###} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###}");
            }
            else if (TryCaptureSelectedBitmapPixelStack(pixelBounds, out SelectedBitmapPixelStack? pixelStack))
            {
                long prepareStart = Stopwatch.GetTimestamp();
                selected = await Task.Run(() => CreateSelectedBitmapFromPixelStack(
                        pixelStack!,
                        pixelBounds,
                        points.ToArray(),
                        isRectangle,
                        bounds,
                        wasDirty))
                    .ConfigureAwait(true);
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][PixelStackPath] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - prepareStart):0.###} stackLayers={pixelStack!.Layers.Length} bitmap={FormatBitmap(selected)}");
            }
            else
            {
                long liveStart = Stopwatch.GetTimestamp();
                // The live source covers only pixelBounds, so the crop starts at 0,0 and the
                // points are shifted into that local space. A point at (250,300) with pixelBounds
                // at (200,100) becomes (50,200).
                BitmapSource? liveSource = CreateSelectedBitmapLiveSource(pixelBounds, isRectangle, bounds, wasDirty);
                long liveTicks = Stopwatch.GetTimestamp() - liveStart;
                if (liveSource != null)
                {
                    Int32Rect contentRect = new Int32Rect(0, 0, pixelBounds.Width, pixelBounds.Height);
                    Point[] localPoints = ShiftPoints(points, -pixelBounds.X, -pixelBounds.Y);
                    long maskStart = Stopwatch.GetTimestamp();
                    selected = await CreateSelectedBitmapFromSourceAsync(
                            liveSource,
                            contentRect,
                            localPoints,
                            isRectangle,
                            bounds,
                            wasDirty,
                            reusedComposited: false)
                        .ConfigureAwait(true);
                    PainterDebug.Write($"[Painter][Marque][SelectedBitmap][LivePath] liveMs={TicksToMilliseconds(liveTicks):0.###} maskMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - maskStart):0.###} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###}");
                }
                else
                {
                    PainterDebug.Write($"[Painter][Marque][SelectedBitmap][LivePath] liveMs={TicksToMilliseconds(liveTicks):0.###} rendered=False totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###}");
                }
            }

            // If the chosen path gave nothing, the composite is used even when it may not match
            // unsaved drawing, which is better than no bitmap.
            if (selected == null && CompositedBitmap != null)
            {
                long prepareStart = Stopwatch.GetTimestamp();
                BitmapSource source = PrepareBitmapSourceForBackground(CompositedBitmap);
                selected = await CreateSelectedBitmapFromSourceAsync(
                        source,
                        pixelBounds,
                        points.ToArray(),
                        isRectangle,
                        bounds,
                        wasDirty,
                        reusedComposited: true)
                    .ConfigureAwait(true);
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][FallbackComposited] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - prepareStart):0.###}");
            }

            if (selected == null)
            {
                PainterDebug.Write($"[Painter][Marque][SelectedBitmap][Rejected] reason=source-null wasDirty={wasDirty} bounds={FormatRect(bounds)}");
                return null;
            }

            // The clamped pixel bounds can be smaller than the generation bounds, for example at a
            // bitmap edge. The result is then placed on a white canvas of the full (int)-truncated
            // generation size.
            if (selected.PixelWidth != (int)bounds.Width ||
                selected.PixelHeight != (int)bounds.Height)
            {
                // The bitmap is prepared on the UI thread before Task.Run hands it to the padding
                // code.
                BitmapSource source = PrepareBitmapSourceForBackground(selected);
                return await Task.Run(() => PadSelectedBitmapToGenerationBounds(
                        source,
                        pixelBounds,
                        bounds))
                    .ConfigureAwait(true);
            }

            return selected;
        }

        private static BitmapSource PadSelectedBitmapToGenerationBounds(
            BitmapSource selected,
            Int32Rect contentBounds,
            Rect generationBounds)
        {
            int outputWidth = (int)generationBounds.Width;
            int outputHeight = (int)generationBounds.Height;
            // checked makes a very large size throw OverflowException instead of wrapping into a
            // too-small buffer.
            int stride = checked(outputWidth * 4);
            byte[] output = new byte[checked(stride * outputHeight)];

            // White background for the padded area
            Array.Fill(output, (byte)255);

            // Copy selected bitmap pixels at correct offset
            int offsetX = contentBounds.X - (int)generationBounds.X;
            int offsetY = contentBounds.Y - (int)generationBounds.Y;

            // Converting to Pbgra32 makes the source four bytes per pixel, which matches the
            // output stride and the offsetX * 4 step.
            BitmapSource pbgra = selected.Format == PixelFormats.Pbgra32
                ? selected
                : new FormatConvertedBitmap(selected, PixelFormats.Pbgra32, null, 0);

            // CopyPixels writes each source row at the start offset plus row times the output
            // stride. With generation at (100,50) and content at (120,50), offsetX is 20 and
            // offsetY is 0, so the copy starts at byte 80 of every output row.
            pbgra.CopyPixels(output, stride, checked(offsetY * stride + offsetX * 4));

            BitmapSource result = BitmapSource.Create(
                outputWidth,
                outputHeight,
                selected.DpiX,
                selected.DpiY,
                PixelFormats.Pbgra32,
                null,
                output,
                stride);
            // The result is frozen so it can go back from the Task.Run worker and be used on the
            // UI thread.
            result.Freeze();
            return result;
        }

        private bool TryCaptureSelectedBitmapPixelStack(Int32Rect pixelBounds, out SelectedBitmapPixelStack? stack)
        {
            // The stack is null on every false return, and callers then use the live render.
            stack = null;

            // The stack starts from BaseImage's pixels, so it is used only when the base image is
            // exactly the painter bitmap size and the region is not empty.
            if (BaseImage == null ||
                BaseImage.PixelWidth != PainterBitmapWidth ||
                BaseImage.PixelHeight != PainterBitmapHeight ||
                pixelBounds.Width <= 0 ||
                pixelBounds.Height <= 0)
            {
                return false;
            }

            // A pending arrow or text item is still being edited, so this capture is skipped for
            // it.
            if (GetArrowTextController().HasPendingItem)
                return false;

            ImageItem[] staticImageItems = ImageCanvas.Children
                .OfType<ImageItem>()
                .ToArray();
            // A visible image item that is not the document source adds content the stack cannot
            // represent, so any such item sends the capture to the live path.
            if (staticImageItems.Any(image => !image.IsDocumentSource && image.Visibility == Visibility.Visible))
                return false;

            // The source image item must be visible, at the origin and exactly painter-sized,
            // within a 0.001 tolerance, so the raw BaseImage pixels match what it shows.
            if (_sourceImageItem is { } sourceImageItem &&
                (sourceImageItem.Visibility != Visibility.Visible ||
                 Math.Abs(GetCanvasLeft(sourceImageItem)) > 0.001 ||
                 Math.Abs(GetCanvasTop(sourceImageItem)) > 0.001 ||
                 Math.Abs(sourceImageItem.Width - PainterBitmapWidth) > 0.001 ||
                 Math.Abs(sourceImageItem.Height - PainterBitmapHeight) > 0.001))
            {
                return false;
            }

            BitmapSource basePixels = PrepareBitmapSourceForBackground(BaseImage);
            // Masks are looked up by string key, "source" for the base. A missing entry leaves the
            // out value null, which the stack accepts.
            _session.LayerMasks.TryGetValue("source", out PainterLayerMask? baseMask);
            _session.ShapeMasks.TryGetValue("source", out PainterShapeMask? baseShape);

            List<SelectedBitmapPixelStackLayer> layers = new();
            // The visible layers are walked in reverse of PainterLayers' order. That order is kept
            // in the stack passed to CreateSelectedBitmapFromPixelStack. Layers that are neither
            // drawing nor arrow-text groups are not added.
            foreach (PainterLayerItem layer in PainterLayers.Reverse().Where(item => item.IsVisible))
            {
                if (layer.Kind == PainterLayerKind.Drawing && layer.Target is PainterDrawingLayer drawingLayer)
                {
                    PainterLayerPixels? pixels = drawingLayer.Pixels;
                    // A drawing layer with neither pixels nor strokes adds nothing and is skipped.
                    if ((pixels == null || !pixels.HasPixels) && drawingLayer.Strokes.Count == 0)
                        continue;

                    string key = $"drawing:{drawingLayer.Id}";
                    _session.LayerMasks.TryGetValue(key, out PainterLayerMask? drawingMask);
                    _session.ShapeMasks.TryGetValue(key, out PainterShapeMask? drawingShape);
                    // Strokes are vector ink, so they are rasterized here on the UI thread into a
                    // crop of pixelBounds. The layer's pixel buffer is passed alongside it, and
                    // may be null when only strokes exist.
                    BitmapSource? strokeBitmap = drawingLayer.Strokes.Count > 0
                        ? RenderStrokeLayerSelectionBitmap(drawingLayer.Strokes, pixelBounds)
                        : null;
                    layers.Add(new SelectedBitmapPixelStackLayer(
                        key,
                        drawingLayer.Pixels,
                        strokeBitmap,
                        drawingMask,
                        drawingShape));
                    continue;
                }

                if (layer.Kind == PainterLayerKind.ArrowTextGroup)
                {
                    // The annotation bitmap holds all visible annotation items on
                    // AnnotationCanvas, not only those of this layer, and is left out when none
                    // exist.
                    BitmapSource? annotationBitmap = RenderAnnotationSelectionBitmap(pixelBounds);
                    if (annotationBitmap != null)
                    {
                        _session.LayerMasks.TryGetValue("arrowTextGroup", out PainterLayerMask? annotationMask);
                        _session.ShapeMasks.TryGetValue("arrowTextGroup", out PainterShapeMask? annotationShape);
                        layers.Add(new SelectedBitmapPixelStackLayer(
                            "arrowTextGroup",
                            null,
                            annotationBitmap,
                            annotationMask,
                            annotationShape));
                    }
                }
            }

            stack = new SelectedBitmapPixelStack(
                basePixels,
                baseMask,
                baseShape,
                layers.ToArray());
            // A shape mask is logged with its size only when HasRenderedShapeMask reports it
            // rendered.
            PainterDebug.Write($"[Painter][Marque][SelectedBitmap][PixelStackCapture] base={FormatBitmap(basePixels)} baseMask={(baseMask == null ? "null" : $"{baseMask.Width}x{baseMask.Height}")} baseShape={(HasRenderedShapeMask(baseShape) ? $"{baseShape!.AlphaWidth}x{baseShape.AlphaHeight}" : "null")} layers={stack.Layers.Length} strokeLayers={stack.Layers.Count(layer => layer.StrokeBitmap != null)} pixelBounds={FormatInt32Rect(pixelBounds)}");
            return true;
        }

        private BitmapSource? RenderAnnotationSelectionBitmap(Int32Rect pixelBounds)
        {
            ArrowTextItem[] annotationItems = AnnotationCanvas.Children
                .OfType<ArrowTextItem>()
                .Where(item => item.Visibility == Visibility.Visible && item != GetArrowTextController().PendingItem)
                .ToArray();
            if (annotationItems.Length == 0)
                return null;

            long startedTicks = Stopwatch.GetTimestamp();
            // The canvas is the size of the crop, and each snapshot is shifted by the crop origin
            // so document coordinates land in crop-local space.
            Canvas tempCanvas = new()
            {
                Background = Brushes.Transparent,
                Width = pixelBounds.Width,
                Height = pixelBounds.Height,
                IsHitTestVisible = false
            };

            foreach (ArrowTextItem item in annotationItems)
            {
                // Snapshots are made at a scale of 1.0, so one unit is one painter pixel whatever
                // the current view zoom.
                Canvas snapshot = item.CreateSnapshot(1.0, 1.0);
                Canvas.SetLeft(snapshot, -pixelBounds.X);
                Canvas.SetTop(snapshot, -pixelBounds.Y);
                tempCanvas.Children.Add(snapshot);
            }

            RenderTargetBitmap bitmap = PainterWpfRenderHelpers.RenderVisualToBitmap(tempCanvas);
            PainterDebug.Write($"[Painter][Marque][SelectedBitmap][AnnotationCrop] items={annotationItems.Length} pixelBounds={FormatInt32Rect(pixelBounds)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - startedTicks):0.###} bitmap={FormatBitmap(bitmap)}");
            return bitmap;
        }

        private BitmapSource? RenderStrokeLayerSelectionBitmap(StrokeCollection strokes, Int32Rect pixelBounds)
        {
            if (strokes.Count == 0)
                return null;

            InkCanvas inkCanvas = new()
            {
                Background = Brushes.Transparent,
                Width = pixelBounds.Width,
                Height = pixelBounds.Height,
                IsHitTestVisible = false
            };
            Rect captureBounds = new(pixelBounds.X, pixelBounds.Y, pixelBounds.Width, pixelBounds.Height);
            int copiedStrokes = 0;

            foreach (Stroke stroke in strokes)
            {
                Rect strokeBounds = stroke.GetBounds();
                // Strokes whose bounds miss the capture area are skipped. If none remain, null is
                // returned and no render is done.
                if (!strokeBounds.IntersectsWith(captureBounds))
                    continue;

                // The stroke is cloned before the translation so the layer's own strokes keep
                // their document coordinates. Passing false leaves the stylus tip shape
                // untransformed.
                Stroke localStroke = stroke.Clone();
                localStroke.Transform(new Matrix(1, 0, 0, 1, -pixelBounds.X, -pixelBounds.Y), false);
                inkCanvas.Strokes.Add(localStroke);
                copiedStrokes++;
            }

            if (copiedStrokes == 0)
                return null;

            long startedTicks = Stopwatch.GetTimestamp();
            // Only the intersecting strokes, already shifted by the crop origin, are rendered into
            // a bitmap the size of pixelBounds.
            RenderTargetBitmap bitmap = PainterWpfRenderHelpers.RenderVisualToBitmap(inkCanvas);
            PainterDebug.Write($"[Painter][Marque][SelectedBitmap][StrokeLayerCrop] strokes={copiedStrokes}/{strokes.Count} pixelBounds={FormatInt32Rect(pixelBounds)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - startedTicks):0.###} bitmap={FormatBitmap(bitmap)}");
            return bitmap;
        }
    }
}
