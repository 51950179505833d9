/*
 * Manages the drawing layers of a painter session. It creates layers, optionally with a solid
 * background and a mask slot, and turns placed bitmaps into tiled pixel data. It also keeps the
 * active drawing layer, the active main-layer identity and the layer-list selection in step. All
 * shared state lives in the session object: the layer lists, the mask dictionaries, the active
 * layer and mask fields, and the id counter. The context supplies the surface size, the ink
 * canvas, dialogs and the callbacks that rebuild and reorder the list. A typical flow finds or
 * creates a layer, activates it, rebuilds the list, selects the item through SelectLayerByTarget
 * and SelectMainLayer, applies layer order, and refreshes previews.
 */
using NorbeTo.UserControls.Painter.Adjustments;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed partial class PainterLayerController
{
    /// <summary>
    /// Shared mutable painter state. Every method reads and writes layers, masks and the active
    /// selection through it; the controller itself holds only this reference and the tile size.
    /// </summary>
    private PainterSession session;
    /// <summary>
    /// Edge length in pixels of the square tiles that layer pixels are split into, with tiles at
    /// the right and bottom edges cut shorter. It must be positive, or the tiling loops never
    /// advance.
    /// </summary>
    private int pixelTileSize;
    public PainterLayerController(PainterSession session, int pixelTileSize)
    {
        this.session = session;
        this.pixelTileSize = pixelTileSize;
    }

    /// <summary>
    /// Returns a new layer that has already been appended to session.DrawingLayers. Pixels are
    /// filled with a solid colour only when a background colour is given and a painter surface
    /// exists; otherwise they stay null. With createMask, only the layer's identity is recorded in
    /// LayersWithMask, and no mask object is built here.
    /// </summary>
    public PainterDrawingLayer CreateDrawingLayer(int surfaceWidth, int surfaceHeight, bool hasPainterSurface, string? name = null, bool createMask = false, Color? backgroundColor = null, PainterLayerContentKind contentKind = PainterLayerContentKind.Default)
    {
        // Post-increment reads the counter before advancing it. If the counter is 1, the layer
        // gets id 1, is named "Layer 1" when no name is passed, and the counter becomes 2.
        var layerId = this.session.NextDrawingLayerId++;
        var layer = new PainterDrawingLayer(layerId, name ?? $"Layer {layerId}")
        {
            ContentKind = contentKind,
            Pixels = backgroundColor is { } color && hasPainterSurface
                ? CreateSolidPainterLayerPixels(surfaceWidth, surfaceHeight, color)
                : null,
        };
        this.session.DrawingLayers.Add(layer);
        if (createMask)
        {
            this.session.LayersWithMask.Add(GetDrawingLayerIdentity(layer));
            PainterDebug.Write($"[Painter][LayerMask][CreateSlot] key={GetDrawingLayerIdentity(layer)} layerId={layer.LayerId} name={layer.Name} content={layer.ContentKind} layersWithMask={this.session.LayersWithMask.Count} layerMasks={this.session.LayerMasks.Count} surface={surfaceWidth}x{surfaceHeight} hasSurface={hasPainterSurface}");
        }
        return layer;
    }

    /// <summary>
    /// Converts a bitmap placed at targetBounds into pixels covering the whole surface. When the
    /// clamped bounds match the source's pixel size exactly, pixels are copied straight into tiles
    /// with no resampling. Otherwise the image is rendered, scaled, into a surface-sized Pbgra32
    /// bitmap, and a polygon selection masks it afterwards.
    /// </summary>
    public PainterLayerPixels CreatePainterLayerPixelsFromBitmap(
        BitmapSource source,
        int surfaceWidth,
        int surfaceHeight,
        double dpiX,
        double dpiY,
        Rect targetBounds,
        IReadOnlyList<Point>? selectionPoints = null,
        bool isRectangleSelection = true)
    {
        // Example: bounds (10.4, 20, 99.2, 50) on a 100x100 surface floor to x=10, y=20; right
        // ceils to 110 and clamps to 100, bottom is 70, giving 90x50.
        var bounds = ClampToSurfaceBounds(targetBounds, surfaceWidth, surfaceHeight);
        // A placement that hangs off the surface clamps to a size smaller than the source, so it
        // fails this test and goes through the rendered path instead.
        if (bounds.Width > 0 && bounds.Height > 0 && source.PixelWidth == bounds.Width && source.PixelHeight == bounds.Height)
        {
            return CreatePainterLayerPixelsFromUnscaledSelection(source, surfaceWidth, surfaceHeight, bounds, selectionPoints, isRectangleSelection);
        }

        // The image is drawn at the unclamped targetBounds, so any part outside the surface falls
        // outside the surface-sized render target and is dropped.
        var renderTarget = new DrawingVisual();
        using (var drawing = renderTarget.RenderOpen())
        {
            drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, surfaceWidth, surfaceHeight));
            drawing.DrawImage(source, targetBounds);
        }

        var renderedBitmap = new RenderTargetBitmap(surfaceWidth, surfaceHeight, dpiX, dpiY, PixelFormats.Pbgra32);
        renderedBitmap.Render(renderTarget);
        // Freezing makes the rendered bitmap immutable before its pixels are read for masking and
        // tiling.
        renderedBitmap.Freeze();

        // A polygon needs at least three points to enclose an area. Rectangle selections, and
        // point lists that are too short, keep the whole render.
        if (!isRectangleSelection && selectionPoints is { Count: >= 3 })
        {
            return CreatePainterLayerPixelsFromFullBitmap(ApplyPolygonAlphaMask(renderedBitmap, surfaceWidth, surfaceHeight, selectionPoints), surfaceWidth, surfaceHeight);
        }

        return CreatePainterLayerPixelsFromFullBitmap(renderedBitmap, surfaceWidth, surfaceHeight);
    }

    /// <summary>
    /// Copies the source into tiles positioned in surface coordinates, with source pixel (0,0)
    /// mapped to the targetBounds origin. The caller must therefore ensure the source size equals
    /// the targetBounds size. Only tiles that hold at least one pixel with non-zero alpha are kept,
    /// and the result reports no content when every pixel is transparent.
    /// </summary>
    private PainterLayerPixels CreatePainterLayerPixelsFromUnscaledSelection(
        BitmapSource bitmap,
        int width,
        int height,
        Int32Rect targetBounds,
        IReadOnlyList<Point>? selectionPoints,
        bool isRectangleSelection)
    {
        var converted = bitmap.Format == PixelFormats.Pbgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
        // Four bytes per pixel matches the Pbgra32 layout of the converted bitmap, whatever format
        // the original had. The converted bitmap has the same pixel width.
        var stride = bitmap.PixelWidth * 4;
        var allPixels = new byte[stride * bitmap.PixelHeight];
        converted.CopyPixels(allPixels, stride, 0);

        var tiles = new List<PainterLayerPixelTile>();
        var hasContent = false;
        var useSelectionMask = !isRectangleSelection && selectionPoints is { Count: >= 3 };
        // Tiles start at the bounds origin, not at multiples of the tile size. Example: with tile
        // size 256, x=10 and width 300, the first tile covers columns 10–265 and the second covers
        // 266–309, a width of 44.
        for (var tileY = targetBounds.Y; tileY < targetBounds.Y + targetBounds.Height; tileY += this.pixelTileSize)
        {
            var tileHeight = Math.Min(this.pixelTileSize, targetBounds.Y + targetBounds.Height - tileY);
            for (var tileX = targetBounds.X; tileX < targetBounds.X + targetBounds.Width; tileX += this.pixelTileSize)
            {
                var tileWidth = Math.Min(this.pixelTileSize, targetBounds.X + targetBounds.Width - tileX);
                var tileBytes = new byte[tileWidth * tileHeight * 4];
                var tileHasContent = false;
                for (var row = 0; row < tileHeight; row++)
                {
                    // Tile positions are in surface space, so subtracting the bounds origin turns
                    // them back into source-bitmap rows and columns.
                    var sourceRow = tileY - targetBounds.Y + row;
                    var sourceColumn = tileX - targetBounds.X;
                    var sourceOffset = sourceRow * stride + sourceColumn * 4;
                    var destinationOffset = row * tileWidth * 4;
                    // Each row is copied in one block; the bytes are then inspected pixel by pixel
                    // for masking and content detection.
                    Buffer.BlockCopy(allPixels, sourceOffset, tileBytes, destinationOffset, tileWidth * 4);

                    for (var column = 0; column < tileWidth; column++)
                    {
                        var pixelOffset = destinationOffset + column * 4;
                        // The test uses the pixel centre (+0.5) in surface coordinates, so the
                        // selection points must be in surface space as well.
                        if (useSelectionMask && !IsPointInPolygon(new Point(tileX + column + 0.5, tileY + row + 0.5), selectionPoints!))
                        {
                            // All four channels are cleared. With Pbgra32 the colour channels are
                            // premultiplied, so they must be zero along with alpha to stay
                            // invisible.
                            Array.Clear(tileBytes, pixelOffset, 4);
                        }

                        // In Pbgra32 byte order (B, G, R, A), offset 3 is alpha. Any non-zero
                        // alpha marks both the tile and the whole result as having content.
                        if (tileBytes[pixelOffset + 3] != 0)
                        {
                            tileHasContent = true;
                            hasContent = true;
                        }
                    }
                }

                // Fully transparent tiles are not stored at all, which keeps the tile array small
                // for sparse selections.
                if (tileHasContent)
                {
                    tiles.Add(new PainterLayerPixelTile(tileX, tileY, tileWidth, tileHeight, tileBytes));
                }
            }
        }

        // The stride passed here describes a full surface row (width × 4), not a tile row.
        return new PainterLayerPixels(width, height, width * 4, this.pixelTileSize, tiles.ToArray(), hasContent);
    }

    /// <summary>
    /// Turns fractional bounds into whole pixels by flooring left and top and ceiling right and
    /// bottom, so partly covered pixels are included. The result is then clipped to the surface. It
    /// returns Int32Rect.Empty when nothing is left, for example when the bounds lie wholly left of
    /// the surface.
    /// </summary>
    private static Int32Rect ClampToSurfaceBounds(Rect bounds, int width, int height)
    {
        var x = Math.Max(0, (int)Math.Floor(bounds.X));
        var y = Math.Max(0, (int)Math.Floor(bounds.Y));
        var right = Math.Min(width, (int)Math.Ceiling(bounds.Right));
        var bottom = Math.Min(height, (int)Math.Ceiling(bounds.Bottom));
        return right > x && bottom > y
            ? new Int32Rect(x, y, right - x, bottom - y)
            : Int32Rect.Empty;
    }

    /// <summary>
    /// Returns the layer that input should go to. A selected drawing layer that differs from the
    /// active one is activated. Otherwise an existing active layer is kept, and its identity and
    /// previews are refreshed. Only when neither exists is a new Ink layer created.
    /// </summary>
    public PainterDrawingLayer EnsureActiveDrawingLayer(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        var selectedLayer = TryGetSelectedDrawingLayer(painterLayers);
        if (selectedLayer is not null && this.session.ActiveDrawingLayer != selectedLayer)
        {
            SetActiveDrawingLayer(selectedLayer, context);
            return selectedLayer;
        }

        if (this.session.ActiveDrawingLayer is not null)
        {
            // Re-stamps the main identity from the active layer, because the selected item may be
            // a non-drawing layer or may be absent.
            this.session.ActiveMainLayerIdentity = GetDrawingLayerIdentity(this.session.ActiveDrawingLayer);
            RefreshLayerPreviews(painterLayers, rebuildLayers: true, context);
            return this.session.ActiveDrawingLayer;
        }

        // The list is rebuilt before selection so SelectLayerByTarget can find the new layer's
        // item without a rebuild of its own. Order is applied after selection, and previews are
        // refreshed last.
        var drawingLayer = CreateDrawingLayer(context.PainterBitmapWidth, context.PainterBitmapHeight, context.HasPainterSurface, "Ink", backgroundColor: null, contentKind: PainterLayerContentKind.Ink);
        SetActiveDrawingLayer(drawingLayer, context);
        this.session.ActiveMainLayerIdentity = GetDrawingLayerIdentity(drawingLayer);
        context.RebuildPainterLayers();
        SelectLayerByTarget(painterLayers, drawingLayer, PainterLayerKind.Drawing, context);
        context.ApplyLayerOrder();
        RefreshLayerPreviews(painterLayers, rebuildLayers: true, context);
        return drawingLayer;
    }

    /// <summary>
    /// Unlike EnsureActiveDrawingLayer, this always routes input to the first Ink-kind layer,
    /// ignoring the current selection. It creates that layer if none exists; otherwise it makes the
    /// layer active, selected and visible.
    /// </summary>
    public PainterDrawingLayer EnsureInkDrawingLayer(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        var inkLayer = this.session.DrawingLayers.FirstOrDefault(IsInkLayer);
        if (inkLayer is null)
        {
            inkLayer = CreateDrawingLayer(context.PainterBitmapWidth, context.PainterBitmapHeight, context.HasPainterSurface, "Ink", backgroundColor: null, contentKind: PainterLayerContentKind.Ink);
            SetActiveDrawingLayer(inkLayer, context);
            this.session.ActiveMainLayerIdentity = GetDrawingLayerIdentity(inkLayer);
            context.RebuildPainterLayers();
            SelectLayerByTarget(painterLayers, inkLayer, PainterLayerKind.Drawing, context);
            context.ApplyLayerOrder();
            RefreshLayerPreviews(painterLayers, rebuildLayers: true, context);
            return inkLayer;
        }

        if (this.session.ActiveDrawingLayer != inkLayer)
        {
            SetActiveDrawingLayer(inkLayer, context);
        }

        this.session.ActiveMainLayerIdentity = GetDrawingLayerIdentity(inkLayer);
        SelectLayerByTarget(painterLayers, inkLayer, PainterLayerKind.Drawing, context);
        // Without this step, strokes could be drawn onto a hidden layer and never appear.
        EnsureDrawingLayerVisibleForInput(inkLayer, painterLayers, context);
        RefreshLayerPreviews(painterLayers, rebuildLayers: true, context);
        return inkLayer;
    }

    /// <summary>
    /// Returns early when the layer and its list item, if one exists, are both visible. Otherwise
    /// it shows both and reapplies the active drawing layer's visibility to the ink surface.
    /// </summary>
    private void EnsureDrawingLayerVisibleForInput(PainterDrawingLayer layer, ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        var layerItem = painterLayers.FirstOrDefault(item => item.Kind == PainterLayerKind.Drawing && item.Target == layer);
        if (layer.IsVisible && (layerItem is null || layerItem.IsVisible))
        {
            return;
        }

        layer.IsVisible = true;
        if (layerItem is not null)
        {
            layerItem.IsVisible = true;
        }

        ApplyActiveDrawingLayerVisibility(layer, context);
        PainterDebug.Write($"[Painter][InkLayer][EnsureVisibleForInput] layer={layer.Name}/{GetDrawingLayerIdentity(layer)} layerItem={layerItem is not null} inkVisibility={context.Ink.Visibility} inkOpacity={context.Ink.Opacity:0.##}");
    }

    private static bool IsInkLayer(PainterDrawingLayer layer)
    {
        return layer.ContentKind == PainterLayerContentKind.Ink;
    }

    /// <summary>
    /// Does nothing if the dialog is cancelled. The forced sync stores what is currently on the
    /// surface into the active layer before that layer stops being active. Any mask selection is
    /// dropped so the new layer starts in main-layer editing.
    /// </summary>
    public async Task AddDrawingLayerAsync(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        var dialog = await context.ShowNewLayerDialog();
        if (dialog.Canceled)
        {
            return;
        }

        SyncActiveDrawingLayerFromSurface(force: true, context);
        this.session.IsSyncingLayerSelection = true;
        try
        {
            foreach (var item in painterLayers)
            {
                item.IsMaskSelected = false;
            }
        }
        finally
        {
            // The finally block resets the syncing flag even if clearing a flag throws, so the
            // flag cannot stay set.
            this.session.IsSyncingLayerSelection = false;
        }
        this.session.ActiveMaskLayer = null;
        this.session.ActiveMask = null;
        context.UpdateLayerMaskEditingState();

        // New layers made here always get a mask slot, and they get a background fill when the
        // dialog returned a colour.
        var layer = CreateDrawingLayer(
            context.PainterBitmapWidth,
            context.PainterBitmapHeight,
            context.HasPainterSurface,
            createMask: true,
            backgroundColor: dialog.Color);
        SetActiveDrawingLayer(layer, context);
        this.session.ActiveMainLayerIdentity = GetDrawingLayerIdentity(layer);

        // The list item is added on its own rather than by rebuilding the whole list. Its previews
        // are filled after order is applied.
        var layerItem = context.AddPendingDrawingLayerItem(layer);
        context.ApplyLayerOrder();
        layerItem.Preview = GetDrawingLayerThumbnail(layer, context);
        // Creates the mask for this item on first use, so the preview shows the mask and not an
        // empty slot.
        layerItem.MaskPreview = context.GetOrCreateLayerMask(layerItem).Preview;
        context.MarkDrawingDirty();
    }

    /// <summary>
    /// Works on the first item flagged active. It stops silently when no item is active, shows a
    /// caution for locked layers, and stops when confirmation is declined. The identity is read
    /// before removal so the mask entries can still be found afterwards.
    /// </summary>
    public async Task DeleteActiveLayerAsync(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        var active = painterLayers.FirstOrDefault(layer => layer.IsActive);
        if (active is null)
        {
            return;
        }

        var activeIdentity = GetLayerIdentity(active);
        if (active.IsLocked)
        {
            context.ShowCaution("Delete layer", "This layer cannot be deleted.");
            return;
        }

        if (!await context.ConfirmDeleteLayer(active))
        {
            return;
        }

        switch (active.Kind)
        {
            case PainterLayerKind.Drawing when active.Target is PainterDrawingLayer layer:
                // Surface content is synced into the active layer before removal, so a deleted
                // non-active layer does not discard unsaved strokes on the active one.
                SyncActiveDrawingLayerFromSurface(force: true, context);
                this.session.DrawingLayers.Remove(layer);
                // Deleting the active layer clears the ink strokes and surface pixels without
                // recording history, then activates the last remaining layer if any are left.
                if (this.session.ActiveDrawingLayer == layer)
                {
                    this.session.ActiveDrawingLayer = null;
                    this.session.ActiveMainLayerIdentity = null;
                    context.Ink.Strokes.Clear();
                    context.ClearLayerPixelsWithoutHistory();
                    if (this.session.DrawingLayers.Count > 0)
                    {
                        SetActiveDrawingLayer(this.session.DrawingLayers.Last(), context);
                    }
                }
                break;
            case PainterLayerKind.Image when active.Target is ImageItem image:
                context.CommitImageRemoved(image);
                break;
            // No target check here: the arrow-text group is cleared as a whole.
            case PainterLayerKind.ArrowTextGroup:
                context.ClearArrowTexts();
                break;
            case PainterLayerKind.Adjustment when active.Target is PainterAdjustmentLayer adjustmentLayer:
                this.session.AdjustmentLayers.Remove(adjustmentLayer);
                break;
        }

        // Mask entries are removed for every layer kind, and all mask editing state is reset,
        // whatever kind was deleted.
        this.session.LayerMasks.Remove(activeIdentity);
        this.session.LayersWithMask.Remove(activeIdentity);
        this.session.ShapeMasks.Remove(activeIdentity);
        this.session.ActiveMaskLayer = null;
        this.session.ActiveMask = null;
        this.session.ActiveShapeMaskLayer = null;
        context.UpdateLayerMaskEditingState();
        RefreshLayerPreviews(painterLayers, rebuildLayers: true, context);
        context.MarkDrawingDirty();
    }

    /// <summary>
    /// Makes the given item the only active one and clears every mask and shape-mask selection.
    /// Only when activateDrawingSurface is true does the drawing surface change: a drawing layer
    /// becomes active; for other kinds the current layer's visibility and the layer masks are
    /// reapplied. Layer order is then reapplied. Without the flag, only list state and the main
    /// identity change.
    /// </summary>
    public void SelectMainLayer(ObservableCollection<PainterLayerItem> painterLayers, PainterLayerItem layer, DrawingLayerContext context, bool activateDrawingSurface = false)
    {
        var begin = Stopwatch.GetTimestamp();
        var previousActiveLayer = this.session.ActiveDrawingLayer;
        PainterDebug.Write($"[Painter][LayerSelect][Main][Begin] selected={layer.DisplayName}:{layer.Kind} key={GetLayerIdentity(layer)} previousActiveDrawing={(previousActiveLayer is null ? "null" : GetDrawingLayerIdentity(previousActiveLayer))} activeMaskLayer={(this.session.ActiveMaskLayer is null ? "null" : GetLayerIdentity(this.session.ActiveMaskLayer))} activeMask={(this.session.ActiveMask is null ? "null" : $"{this.session.ActiveMask.Width}x{this.session.ActiveMask.Height} fullyVisible={this.session.ActiveMask.IsFullyVisible}")} masks={this.session.LayerMasks.Count} activeMasks={this.session.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} inkZ={Panel.GetZIndex(context.Ink)} softZ={Panel.GetZIndex(context.SoftBrushLayer)}");
        // The main identity is set before the item flags change, so code reacting to those changes
        // already sees the new selection.
        this.session.ActiveMainLayerIdentity = GetLayerIdentity(layer);
        this.session.IsSyncingLayerSelection = true;
        try
        {
            foreach (var item in painterLayers)
            {
                item.IsMaskSelected = false;
                item.IsShapeMaskSelected = false;
                item.IsActive = item == layer;
            }
        }
        finally
        {
            this.session.IsSyncingLayerSelection = false;
        }
        this.session.ActiveMaskLayer = null;
        this.session.ActiveMask = null;
        this.session.ActiveShapeMaskLayer = null;
        context.UpdateLayerMaskEditingState();
        // When activateDrawingSurface is false, a drawing item is marked selected but input keeps
        // going to the previous active layer.
        if (layer.Kind == PainterLayerKind.Drawing && layer.Target is PainterDrawingLayer drawingLayer)
        {
            if (activateDrawingSurface)
            {
                SetActiveDrawingLayer(drawingLayer, context);
            }
        }
        else if (activateDrawingSurface)
        {
            if (this.session.ActiveDrawingLayer is not null)
            {
                ApplyActiveDrawingLayerVisibility(this.session.ActiveDrawingLayer, context);
            }
            context.ApplyLayerMasks();
        }

        if (activateDrawingSurface)
        {
            context.ApplyLayerOrder();
        }
        PainterDebug.Write($"[Painter][LayerSelect][Main][End] selected={layer.DisplayName}:{layer.Kind} key={GetLayerIdentity(layer)} activeDrawing={(this.session.ActiveDrawingLayer is null ? "null" : GetDrawingLayerIdentity(this.session.ActiveDrawingLayer))} activeMain={this.session.ActiveMainLayerIdentity ?? "null"} activeMaskLayer={(this.session.ActiveMaskLayer is null ? "null" : GetLayerIdentity(this.session.ActiveMaskLayer))} activeMask={(this.session.ActiveMask is null ? "null" : $"{this.session.ActiveMask.Width}x{this.session.ActiveMask.Height} fullyVisible={this.session.ActiveMask.IsFullyVisible}")} inkMask={PainterMaskController.DescribeOpacityMask(context.Ink)} softMask={PainterMaskController.DescribeOpacityMask(context.SoftBrushLayer)} inkZ={Panel.GetZIndex(context.Ink)} softZ={Panel.GetZIndex(context.SoftBrushLayer)}");
        PainterDebug.Write($"[Painter][LayerPerf][SelectMain] selected={layer.DisplayName}:{layer.Kind} key={GetLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - begin):0.###} activateDrawingSurface={activateDrawingSurface} activeDrawing={(this.session.ActiveDrawingLayer is null ? "null" : GetDrawingLayerIdentity(this.session.ActiveDrawingLayer))} visuals={context.ImageCanvas.Children.OfType<Image>().Count(image => image.Tag is PainterDrawingLayer)} imageChildren={context.ImageCanvas.Children.Count}");
    }

    /// <summary>
    /// Finds the list item whose kind and target match. If it is missing, the list is rebuilt once
    /// and searched again; if it is still absent, nothing is selected.
    /// </summary>
    public void SelectLayerByTarget(ObservableCollection<PainterLayerItem> painterLayers, object target, PainterLayerKind kind, DrawingLayerContext context)
    {
        var layer = painterLayers.FirstOrDefault(item => item.Kind == kind && item.Target == target);
        if (layer is null)
        {
            RefreshLayerPreviews(painterLayers, rebuildLayers: true, context);
            layer = painterLayers.FirstOrDefault(item => item.Kind == kind && item.Target == target);
        }

        if (layer is not null)
        {
            SelectMainLayer(painterLayers, layer, context, activateDrawingSurface: true);
        }
    }

    /// <summary>
    /// The last item in the collection counts as the bottom layer. An empty list is a no-op.
    /// </summary>
    public void SelectBottomLayer(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        if (painterLayers.Count == 0)
        {
            return;
        }

        SelectMainLayer(painterLayers, painterLayers[^1], context, activateDrawingSurface: true);
    }

    /// <summary>
    /// Maps the stored main identity back to a layer, searching only Drawing items. It returns null
    /// when no identity is set or when the identity names a non-drawing layer.
    /// </summary>
    private PainterDrawingLayer? TryGetSelectedDrawingLayer(ObservableCollection<PainterLayerItem> painterLayers)
    {
        if (this.session.ActiveMainLayerIdentity is null)
        {
            return null;
        }

        return painterLayers
            .Where(item => item.Kind == PainterLayerKind.Drawing)
            .Select(item => item.Target as PainterDrawingLayer)
            .FirstOrDefault(layer => layer is not null && GetDrawingLayerIdentity(layer) == this.session.ActiveMainLayerIdentity);
    }

    private const string PendingSelectionLayerIdentity = "pendingSelection";
}
