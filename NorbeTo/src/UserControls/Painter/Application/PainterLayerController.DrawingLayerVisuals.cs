/*
 * Keeps the WPF Image children of the painter's image canvas in step with the drawing layers in
 * the layer list, and adds or removes drawing and pending-selection entries in that list.
 * RefreshDrawingLayerVisuals walks the list from back to front. It hides the visuals of empty,
 * active or invisible layers, batches consecutive unmasked pixel-only layers into shared run
 * visuals through FlushRun, and gives every other layer its own Image; visuals it did not keep are
 * then removed. Run and individual visuals fill one PrimaryRenderAccumulator, and when its
 * OnlyRunBitmap and signature are both set they become the session's cached composite.
 * AddPendingDrawingLayerItem and SyncPendingSelectionLayer edit the observable list, subscribing
 * and unsubscribing items through the LayerStackContext as they enter or leave it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Rendering;


namespace NorbeTo.UserControls.Painter.Application
{
    internal sealed partial class PainterLayerController
    {
        /// <summary>
        /// Rebuilds the drawing-layer visuals in one pass, reusing Images found on the canvas by
        /// their Tag, and logs timing and cache counters at the end. A null zByIdentity is computed
        /// here from the list itself.
        /// </summary>
        public void RefreshDrawingLayerVisuals(ObservableCollection<PainterLayerItem> painterLayers, IReadOnlyDictionary<string, int> zByIdentity, DrawingLayerContext context)
        {
            // Without both canvases and a painter surface, nothing is changed, not even the
            // session composite.
            if (context.ImageCanvas == null  || context.DrawingLayersCanvas == null  || !context.HasPainterSurface)
            {
                return;
            }

            long refreshTicks = Stopwatch.GetTimestamp();
            context.DrawingLayersCanvas.Width  = context.PainterBitmapWidth;
            context.DrawingLayersCanvas.Height = context.PainterBitmapHeight;

            // ToDictionary throws ArgumentException on duplicate keys, so each layer, and each run
            // key, may own at most one tagged Image on the canvas.
            Dictionary<PainterDrawingLayer, Image>    existingVisuals    = context.ImageCanvas.Children.OfType<Image>().Where(image => image.Tag is PainterDrawingLayer).ToDictionary(image => (PainterDrawingLayer)image.Tag);
            Dictionary<string,              Image>    existingRunVisuals = context.ImageCanvas.Children.OfType<Image>().Where(image => image.Tag is DrawingLayerRunVisualTag).ToDictionary(image => ((DrawingLayerRunVisualTag)image.Tag).Key);
            int existingVisualCount = existingVisuals.Count;
            int removedVisualCount = 0;
            int hiddenLayerCount = 0, collapsedActiveVisualCount = 0, collapsedHiddenVisualCount = 0, staleCount = 0;
            // Render statistics of this pass, shared with the pixel-run renderer.
            PrimaryRenderAccumulator accumulator = default;
            // providedZ is logged before the fallback below replaces a null map.
            PainterDebug.WriteVerbose($"[Painter][LayerFlicker][RefreshVisuals][Begin] activeDrawing={( session.ActiveDrawingLayer != null ? GetDrawingLayerIdentity(session.ActiveDrawingLayer) : "null")} existingVisuals={existingVisualCount} existingRuns={existingRunVisuals.Count} imageChildren={context.ImageCanvas.Children.Count} drawingLayers={session.DrawingLayers.Count} painterLayers={painterLayers.Count} providedZ={zByIdentity != null}");
            // The fallback map is built from the reversed list, which puts it in back-to-front
            // order like the loop below.
            zByIdentity ??= GetLayerVisualZIndexes(painterLayers.Reverse().ToArray());

            HashSet<PainterDrawingLayer>? retainedLayers = new();
            HashSet<string>               retainedRunKeys = new(StringComparer.Ordinal);

            HashSet<PainterDrawingLayer>? visibleContentDrawingLayers = painterLayers.Where(item => item.Kind == PainterLayerKind.Drawing && item.IsVisible && item.Target is PainterDrawingLayer l && l.HasContent).Select(item => (PainterDrawingLayer)item.Target).ToHashSet();
            List<PainterDrawingLayer>     pixelRun = new(); // consecutive pixel-only visible layers (back → front), deferred

            // The list is reversed so layers are visited back to front. Any non-drawing entry
            // flushes the pending run, so a run never spans another kind of layer.
            foreach (PainterLayerItem item in painterLayers.Reverse())
            {
                if (item.Kind != PainterLayerKind.Drawing || item.Target is not PainterDrawingLayer layer )
                {
                    FlushRun();

                    continue;
                }

                // The visibility flag of the first list entry that targets this layer takes
                // precedence over layer.IsVisible. The layer's own flag is used only when no entry
                // matches.
                bool             visible         = painterLayers.FirstOrDefault(i => i.Target == layer)?.IsVisible ?? layer.IsVisible;
                bool             isActive        = ReferenceEquals(layer, session.ActiveDrawingLayer);
                bool             hasVisual       = existingVisuals.TryGetValue(layer, out Image? image);

                // An empty layer is hidden but not added to retainedLayers, so the stale sweep
                // below removes its Image.
                if (!layer.HasContent )
                {
                    FlushRun();

                    if (hasVisual && image!.Visibility != Visibility.Hidden )
                    {
                        image.Visibility = Visibility.Hidden;
                        collapsedHiddenVisualCount++;
                    }

                    PainterDebug.WriteVerbose($"[Painter][LayerVisual][Drawing] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} active={isActive} visible={visible} hasContent=False hasVisual={hasVisual} visual={( hasVisual ? image!.Visibility.ToString() : "null")} usedCache=True bitmap={( hasVisual ? PainterMaskController.DescribeImageSource(image!.Source) : "null")} mask={DescribeDrawingMask(layer, context)} z={( zByIdentity.TryGetValue(GetDrawingLayerIdentity(layer), out int ztr) ? ztr : -1)}");
                    continue;
                }

                // Active and invisible layers keep their Image, now hidden, so showing them again
                // reuses it. The hidden counters tell the two cases apart.
                if (isActive || !visible )
                {
                    FlushRun();

                    if (hasVisual )
                    {
                        retainedLayers.Add(layer);
                    }

                    if (hasVisual && image!.Visibility != Visibility.Hidden )
                    {
                        image.Visibility = Visibility.Hidden;

                        if (isActive )
                        {
                            collapsedActiveVisualCount++;
                        }
                        else
                        {
                            collapsedHiddenVisualCount++;
                        }
                    }

                    if (!visible )
                    {
                        hiddenLayerCount++;
                    }

                    PainterDebug.WriteVerbose($"[Painter][LayerVisual][Drawing] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} active={isActive} visible={visible} hasVisual={hasVisual} visual={( hasVisual ? image!.Visibility.ToString() : "null")} usedCache=True bitmap={( hasVisual ? PainterMaskController.DescribeImageSource(image!.Source) : "null")} mask={DescribeDrawingMask(layer, context)} z={( zByIdentity.TryGetValue(GetDrawingLayerIdentity(layer), out int z) ? z : -1)}");
                    continue;
                }

                string identity            = GetDrawingLayerIdentity(layer);
                // Routing example: a layer with no strokes and 800x600 pixels on an 800x600
                // surface, not the target of the active mask or shape mask and without an
                // effective mask, goes into the run. A layer that is the active mask's target gets
                // its own visual instead.
                bool   pixelOnly           = CanUsePixelOnlyVisual(layer, context);
                bool   individualPixel     = pixelOnly && ShouldUseIndividualPixelVisual(layer);
                bool   maskedPixel         = pixelOnly && HasEffectiveVisualMask(identity, context);
                if (pixelOnly && !individualPixel && !maskedPixel)
                {
                    pixelRun.Add(layer); // deferred → merged into one run visual on flush

                    continue;
                }

                // The pending run is emitted before this layer, which keeps runs from spanning an
                // individually drawn layer.
                FlushRun();
                retainedLayers.Add(layer);

                bool usePixelVisual      = individualPixel || maskedPixel;
                // Counts as a cache hit only when the bitmap for the chosen path already exists.
                // On a miss, only the render time is added to accumulator.RenderTicks.
                bool usedCache = usePixelVisual ? layer.PixelDisplayBitmap != null : layer.FullBitmap != null;

                if (!usedCache )
                {
                    accumulator.CacheMisses++;
                }

                // The timestamp is taken before the bitmap expression, which may render, so a miss
                // measures only that rendering.
                long t = Stopwatch.GetTimestamp();
                // The pixel path builds PixelDisplayBitmap once and keeps it on the layer. The
                // stroke path uses FullBitmap or renders a new one.
                BitmapSource? bitmap = usePixelVisual

                                                   ? layer.PixelDisplayBitmap ??= NorbeTo.UserControls.Painter.Rendering.PainterWpfRenderHelpers.CreateLayerPixelsBitmap(layer.Pixels, context.PainterBitmapWidth, context.PainterBitmapHeight)

                                                   : layer.FullBitmap
                                                 ?? RenderDrawingLayerBitmap(layer, context);

                if (!usedCache )
                {
                    accumulator.RenderTicks += Stopwatch.GetTimestamp() - t;
                }

                PainterDebug.WriteVerbose($"[Painter][LayerVisual][Drawing] layer={layer.Name} key={identity} active=False visible={visible} pixelVisual={usePixelVisual} maskedPixel={maskedPixel} usedCache={usedCache} bitmap={( bitmap != null ? PainterMaskController.DescribeImageSource(bitmap) : "null")} opacityMask={( usePixelVisual ? "layer-mask" : "null")} mask={DescribeDrawingMask(layer, context)} z={( zByIdentity.TryGetValue(identity, out int drawingZ) ? drawingZ : -1)}");

                // The pixel path drops FullBitmap, while the stroke path stores the rendered
                // bitmap so the next pass counts as a cache hit.
                if (usePixelVisual )
                {
                    layer.FullBitmap = null;
                }
                else
                {
                    layer.FullBitmap = bitmap;
                }

                // The layer is already retained here, so an existing Image stays on the canvas as
                // it was.
                if (bitmap == null )
                {
                    continue;
                }

                if (image == null )
                {
                    // Tagging the Image with its layer lets the next pass find it in
                    // existingVisuals. Hit testing is off so the Image does not take pointer
                    // input.
                    image = new Image { IsHitTestVisible = false, Tag = layer };
                    context.ImageCanvas.Children.Add(image);
                    accumulator.AddedVisuals++;
                    PainterDebug.WriteVerbose($"[Painter][LayerFlicker][VisualAdded] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} imageChildren={context.ImageCanvas.Children.Count} bitmap={PainterMaskController.DescribeImageSource(bitmap)}");
                }
                else if (image.Visibility != Visibility.Visible )
                {
                    PainterDebug.WriteVerbose($"[Painter][LayerFlicker][VisualShown] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} previous={image.Visibility}");
                }

                image.Visibility = Visibility.Visible;
                if (!ReferenceEquals(image.Source, bitmap) )
                {
                    accumulator.SourceChanges++;
                }

                image.Source = bitmap;
                // Only the pixel path applies the layer-mask brush. A stroke-path Image loses any
                // brush it carried from an earlier pass.
                image.OpacityMask = usePixelVisual
                                        ? context.CreateLayerMaskBrush(identity)
                                        : null;

                // An existing cache mode is kept, and a BitmapCache is created only the first
                // time.
                image.CacheMode = image.CacheMode ?? new BitmapCache();
                image.Width     = context.PainterBitmapWidth;
                image.Height    = context.PainterBitmapHeight;
                image.Stretch   = Stretch.Fill;
                // A layer without a z entry keeps whatever ZIndex its Image already had.
                if (zByIdentity.TryGetValue(identity, out int zIndex))
                {
                    Panel.SetZIndex(image, zIndex);
                }

                accumulator.IndividualVisuals++;
            }

            // A trailing run of pixel-only layers at the front of the stack is still pending after
            // the loop.
            FlushRun();

            // Draws the pending run of pixel-only layers as one visual.
            void FlushRun() => RenderPixelDrawingLayerRunVisual(
                pixelRun, 0, context, ref accumulator, existingRunVisuals, retainedLayers,
                retainedRunKeys, visibleContentDrawingLayers, zByIdentity);

            // Stale sweep: every Image found at the start whose layer was not retained is removed.
            // Its Source is cleared first so the Image no longer refers to the bitmap.
            foreach ((PainterDrawingLayer? layer, Image? image) in existingVisuals)
            {
                if (retainedLayers.Contains(layer) )
                {
                    continue;
                }

                image.Source = null;
                context.ImageCanvas.Children.Remove(image);
                removedVisualCount++;
                staleCount++;
                PainterDebug.WriteVerbose($"[Painter][LayerFlicker][VisualRemoved] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} reason=stale imageChildren={context.ImageCanvas.Children.Count}");
            }

            // Run visuals whose key no flush reported as retained are removed the same way.
            foreach ((string key, Image? image) in existingRunVisuals)
            {
                if (retainedRunKeys.Contains(key) )
                {
                    continue;
                }

                image.Source = null;
                context.ImageCanvas.Children.Remove(image);
                removedVisualCount++;
                staleCount++;
            }

            // The composite is stored only when both bitmap and signature are set. Otherwise both
            // are cleared, so they never disagree.
            if ( accumulator.OnlyRunBitmap != null && accumulator.OnlyRunSignature != null )
            {
                session.VisibleDrawingLayersBitmap          = accumulator.OnlyRunBitmap;
                session.VisibleDrawingLayersBitmapSignature = accumulator.OnlyRunSignature;
            }
            else
            {
                session.VisibleDrawingLayersBitmap          = null;
                session.VisibleDrawingLayersBitmapSignature = null;
            }

            PainterDebug.Write($"[Painter][LayerFlicker][RefreshVisuals][End] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - refreshTicks):0.###} renderMs={TicksToMilliseconds(accumulator.RenderTicks):0.###} existing={existingVisualCount} runs={accumulator.RunVisuals} runLayers={accumulator.RunLayers} individual={accumulator.IndividualVisuals} incremental={accumulator.IncrementalComposites} added={accumulator.AddedVisuals} removed={removedVisualCount} staleRemoved={staleCount} sourceChanges={accumulator.SourceChanges} cacheMisses={accumulator.CacheMisses} hidden={hiddenLayerCount} collapsedActive={collapsedActiveVisualCount} collapsedHidden={collapsedHiddenVisualCount} finalVisuals={context.ImageCanvas.Children.OfType<Image>().Count(image => image.Tag is PainterDrawingLayer)} runVisuals={context.ImageCanvas.Children.OfType<Image>().Count(image => image.Tag is DrawingLayerRunVisualTag)} imageChildren={context.ImageCanvas.Children.Count} cachedComposite={session.VisibleDrawingLayersBitmap != null}");
        }

        /// <summary>
        /// Returns the list entry for a drawing layer. An entry with the same identity is refreshed
        /// and reused. Otherwise a new entry takes the place of the first pending-selection
        /// placeholder, or is inserted just below the pinned entries.
        /// </summary>
        public PainterLayerItem AddPendingDrawingLayerItem(ObservableCollection<PainterLayerItem> painterLayers, PainterDrawingLayer layer, LayerStackContext context)
        {
            string identity = GetDrawingLayerIdentity(layer);
            EnsureDefaultShapeMask(identity);

            // Entries match by ordinal identity, so calling this again for the same layer updates
            // the entry instead of adding a duplicate.
            PainterLayerItem? existingItem = painterLayers.FirstOrDefault(item => item.Kind == PainterLayerKind.Drawing && string.Equals(GetLayerIdentity(item), identity, StringComparison.Ordinal));
            if (existingItem != null)
            {
                existingItem.IsVisible          = layer.IsVisible;
                existingItem.Animation          = layer.Animation ?? default;
                existingItem.GenerationError    = layer.GenerationError;
                existingItem.Status             = layer.Status ?? default;
                existingItem.IsActive           = identity == session.ActiveMainLayerIdentity;
                existingItem.HasMask            = LayerHasMask(existingItem, identity);
                existingItem.HasShapeMask       = LayerHasShapeMask(identity);
                existingItem.IsLocked           = LayerIsLocked(existingItem);
                ApplyLayerThumbnailSize(existingItem, context.PainterBitmapWidth, context.PainterBitmapHeight);
                existingItem.MaskPreview        = context.GetExistingLayerMaskPreview(existingItem);
                existingItem.ShapeMaskPreview   = context.GetExistingShapeMaskPreview(identity);
                PainterDebug.Write($"[Painter][LayerPerf][AddPendingDrawingLayerItem][Reuse] layer={layer.Name}/{identity} layers={painterLayers.Count} drawingLayers={session.DrawingLayers.Count}");

                return existingItem;
            }

            PainterLayerItem item = new(PainterLayerKind.Drawing, layer, layer.Name, GetDrawingLayerContentKind(layer));
            // The rebuilding flag is set only on the creation path, and the finally block clears
            // it on every return and on exceptions.
            session.IsRebuildingPainterLayers = true;
            try
            {
                item.IsVisible          = layer.IsVisible;
                item.HasMask            = LayerHasMask(item);
                item.HasShapeMask       = LayerHasShapeMask(GetDrawingLayerIdentity(layer));
                item.IsLocked           = LayerIsLocked(item);
                item.Animation          = layer.Animation ?? default;
                item.GenerationError    = layer.GenerationError;
                item.Status             = layer.Status ?? default;
                item.IsActive           = identity == session.ActiveMainLayerIdentity;
                ApplyLayerThumbnailSize(item, context.PainterBitmapWidth, context.PainterBitmapHeight);
                item.MaskPreview        = context.GetExistingLayerMaskPreview(item);
                item.ShapeMaskPreview   = context.GetExistingShapeMaskPreview(identity);
                // The new entry is subscribed before it enters the list. A replaced placeholder is
                // unsubscribed before it leaves.
                context.SubscribeLayer(item);

                // Promote the pending-selection placeholder in its existing slot rather than
                // remove+re-insert, so the index stays the same and the count doesn't change.
                int placeholderIndex = - 1;
                for (int i = 0; i < painterLayers.Count; i++)
                {
                    if (painterLayers[i].Kind == PainterLayerKind.PendingSelection)
                    {
                        placeholderIndex = i;

                        break;
                    }
                }

                if (placeholderIndex >= 0)
                {
                    context.UnsubscribeLayer(painterLayers[placeholderIndex]);
                    painterLayers[placeholderIndex] = item;
                    PainterDebug.Write($"[Painter][LayerPerf][AddPendingDrawingLayerItem][PromoteSelection] layer={layer.Name}/{identity} index={placeholderIndex} layers={painterLayers.Count} drawingLayers={session.DrawingLayers.Count}");

                    return item;
                }

                // The insert index skips leading pinned entries. Example: with [pinned, pinned,
                // unpinned], the new entry goes to index 2; with no pinned entries, to index 0.
                int insertIndex = 0;
                while (insertIndex < painterLayers.Count && painterLayers[insertIndex].IsPinned)
                {
                    insertIndex++;
                }

                painterLayers.Insert(insertIndex, item);
                PainterDebug.Write($"[Painter][LayerPerf][AddPendingDrawingLayerItem] layer={layer.Name}/{identity} index={insertIndex} layers={painterLayers.Count} drawingLayers={session.DrawingLayers.Count}");

                return item;
            }
            finally
            {
                session.IsRebuildingPainterLayers = false;
            }
        }

        /// <summary>
        /// Keeps exactly one pending-selection placeholder while a selected area is active and none
        /// otherwise. Each removed entry is unsubscribed before removal.
        /// </summary>
        public void SyncPendingSelectionLayer(ObservableCollection<PainterLayerItem> painterLayers, bool isSelectedAreaActive, LayerStackContext context)
        {
            // The array is a snapshot, so entries can be removed from the list while it is
            // enumerated.
            PainterLayerItem[] pendingLayers = painterLayers.Where(layer => layer.Kind == PainterLayerKind.PendingSelection).ToArray();
            if (!isSelectedAreaActive )
            {
                foreach (PainterLayerItem layer in pendingLayers)
                {
                    context.UnsubscribeLayer(layer);
                    painterLayers.Remove(layer);
                }

                return;
            }

            if (pendingLayers.Length != 0 )
            {
                // The first placeholder in list order stays and every later duplicate goes.
                foreach (PainterLayerItem layer in pendingLayers.Skip(1))
                {
                    context.UnsubscribeLayer(layer);
                    painterLayers.Remove(layer);
                }

                return;
            }

            // A new placeholder goes to index 0, ahead of pinned entries, unlike drawing entries
            // inserted below them.
            PainterLayerItem pendingLayer = CreatePendingSelectionLayer();
            context.SubscribeLayer(pendingLayer);
            painterLayers.Insert(0, pendingLayer);
        }

        /// <summary>
        /// A layer qualifies for a plain pixel visual only when it has no strokes and its pixel
        /// buffer exactly matches the surface size. Example: 800x600 pixels on an 800x601 surface
        /// fails.
        /// </summary>
        private static bool CanUsePixelOnlyVisual(PainterDrawingLayer layer, DrawingLayerContext context)
            => layer.Strokes.Count                                 == 0
            && layer.Pixels                                        != null
            && layer.Pixels.Width  == context.PainterBitmapWidth
            && layer.Pixels.Height == context.PainterBitmapHeight;


        /// <summary>
        /// The layer targeted by the active shape-mask layer or by the active layer mask always
        /// gets its own visual instead of joining a run.
        /// </summary>
        private bool ShouldUseIndividualPixelVisual(PainterDrawingLayer layer)
        {
            PainterDrawingLayer? activeShapeLayer = session.ActiveShapeMaskLayer?.Target as PainterDrawingLayer;
            if (activeShapeLayer != null && ReferenceEquals(activeShapeLayer, layer) )
            {
                return true;
            }

            PainterDrawingLayer? activeLayerMaskTarget = session.ActiveMaskLayer?.Target as PainterDrawingLayer;
            if (activeLayerMaskTarget != null && ReferenceEquals(activeLayerMaskTarget, layer) )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A layer mask counts only when it is not fully visible. A shape mask counts only when its
        /// alpha buffer is non-empty with positive dimensions whose product equals its length.
        /// </summary>
        private bool HasEffectiveVisualMask(string identity, DrawingLayerContext context)
        {
            PainterLayerMask? layerMask = context.GetExistingLayerMask(identity);
            if (layerMask != null && !layerMask.IsFullyVisible )
            {
                return true;
            }

            // Example: a 4x3 shape mask needs exactly 12 alpha bytes; with 11, or with a width of
            // 0, it is ignored and the method returns false.
            if (session.ShapeMasks.TryGetValue(identity, out PainterShapeMask? shapeMask)
                && shapeMask.Alpha != null
                && shapeMask.Alpha.Length > 0
                && shapeMask.AlphaWidth  > 0
                && shapeMask.AlphaHeight > 0
                && shapeMask.Alpha.Length == shapeMask.AlphaWidth * shapeMask.AlphaHeight )
            {
                return true;
            }

            return false;
        }
    }
}
