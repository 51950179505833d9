/*
 * Builds and maintains the painter's layer panel list: it creates one item per image, drawing
 * layer, adjustment layer, arrow-and-text group and pending selection, orders the items, and turns
 * that order into WPF z-indexes. RebuildLayers snapshots per-layer UI state by identity string,
 * builds and sorts fresh items, then either refreshes the existing items in place or replaces
 * them, and finally reapplies masks and drawing visuals. ApplyLayerOrder maps the top-to-bottom
 * list onto canvas z-indexes and the session's drawing-layer order. MoveLayer and
 * RestoreLayerOrder change the list and then call an order-applying callback, and the session
 * flags set here tell other code that a rebuild or visibility sync is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Input;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed partial class PainterLayerController
{
    /// <summary>
    /// Routes a visibility change to whatever the layer item wraps. Pending-selection items ignore
    /// it, adjustment and drawing layers store the flag on their model, and the remaining kinds
    /// toggle their UIElement between Visible and Collapsed.
    /// </summary>
    public void SetLayerVisibility(
        PainterLayerItem layer,
        bool isVisible,
        LayerStackContext context)
    {
        if (layer.Kind == PainterLayerKind.PendingSelection)
            return;

        if (layer.Kind == PainterLayerKind.Adjustment)
        {
            if (layer.Target is PainterAdjustmentLayer adjustment)
                adjustment.IsVisible = isVisible;
            return;
        }

        // Drawing layers return before the UIElement branch, so their Target is never collapsed
        // directly; their visuals are redrawn by RefreshDrawingLayerVisuals instead.
        if (layer.Kind == PainterLayerKind.Drawing)
        {
            if (layer.Target is PainterDrawingLayer drawingLayer)
                drawingLayer.IsVisible = isVisible;

            // The active drawing layer also has live ink and soft-brush canvases, so its
            // visibility has to reach them as well as the model flag.
            if (layer.Target == session.ActiveDrawingLayer)
                ApplyActiveDrawingLayerVisibility(isVisible, context);
            // During RebuildLayers this refresh is skipped, because the rebuild calls
            // RefreshDrawingLayerVisuals once near its end.
            if (!session.IsRebuildingPainterLayers)
                context.RefreshDrawingLayerVisuals(null);
            return;
        }

        if (layer.Target is UIElement element)
            element.Visibility = isVisible
                ? Visibility.Visible
                : Visibility.Collapsed;

        // The instruction refresh runs only for the arrow-and-text group, after its canvas
        // visibility has changed.
        if (layer.Kind == PainterLayerKind.ArrowTextGroup)
            context.UpdateInstruction();
    }

    /// <summary>
    /// Copies the real visibility of each target back onto its item. The session flag stays set for
    /// the whole loop and is cleared in finally even if a lookup throws.
    /// </summary>
    public void SyncLayerItems(
        ObservableCollection<PainterLayerItem> painterLayers,
        LayerStackContext context)
    {
        session.IsSyncingLayerVisibility = true;
        try
        {
            foreach (var layer in painterLayers)
                layer.IsVisible = GetLayerVisibility(layer, context);
        }
        finally
        {
            session.IsSyncingLayerVisibility = false;
        }
    }

    /// <summary>
    /// Recreates the layer list from the current canvases and session. Both canvases are required;
    /// if either is null the list is left untouched and nothing is logged.
    /// </summary>
    public void RebuildLayers(
        ObservableCollection<PainterLayerItem> painterLayers,
        LayerStackContext context)
    {
        if (context.ImageCanvas == null || context.AnnotationCanvas == null)
            return;

        // Each stage is timed with raw Stopwatch ticks so the finally block can log every phase,
        // including phases that never ran, which stay at zero.
        var totalSw = Stopwatch.GetTimestamp();
        long snapshotTicks = 0;
        long unsubscribeTicks = 0;
        long clearTicks = 0;
        long candidatesTicks = 0;
        long sortTicks = 0;
        long addTicks = 0;
        long masksTicks = 0;
        long visualsTicks = 0;
        var oldLayerCount = painterLayers.Count;
        var imageLayerCount = 0;
        var drawingLayerCount = 0;
        var arrowTextChildren = false;
        var reusedExistingLayers = false;

        // This flag stays set until finally, and SetLayerVisibility checks it to skip its own
        // visual refresh while the rebuild runs.
        session.IsRebuildingPainterLayers = true;
        try
        {
            var snapshotSw = Stopwatch.GetTimestamp();
            // The reset request is consumed here as a one-shot: it is read and cleared
            // immediately, so only this rebuild starts from empty snapshots.
            var clearRuntimeState = session.ResetLayerUiStateOnNextRebuild;
            session.ResetLayerUiStateOnNextRebuild = false;
            var previousVisibility = clearRuntimeState
                ? new Dictionary<string, bool>(StringComparer.Ordinal)
                : BuildLayerStateSnapshot(painterLayers, layer => layer.IsVisible);
            var previousMaskSelection = clearRuntimeState
                ? new Dictionary<string, bool>(StringComparer.Ordinal)
                : BuildLayerStateSnapshot(painterLayers, layer => layer.IsMaskSelected);
            var previousShapeMaskSelection = clearRuntimeState
                ? new Dictionary<string, bool>(StringComparer.Ordinal)
                : BuildLayerStateSnapshot(painterLayers, layer => layer.IsShapeMaskSelected);
            var previousPinned = clearRuntimeState
                ? new Dictionary<string, bool>(StringComparer.Ordinal)
                : BuildLayerStateSnapshot(painterLayers, layer => layer.IsPinned);
            // Unlike the snapshots, mask ownership is recorded even when UI state is reset, so a
            // layer that had a mask stays listed in the session set.
            foreach (var previousLayer in painterLayers.Where(layer => layer.HasMask))
                session.LayersWithMask.Add(GetLayerIdentity(previousLayer));
            var previousOrder = clearRuntimeState
                ? new Dictionary<string, int>(StringComparer.Ordinal)
                : BuildLayerOrderSnapshot(painterLayers);
            snapshotTicks = Stopwatch.GetTimestamp() - snapshotSw;

            var candidateSw = Stopwatch.GetTimestamp();
            // The arrow-and-text group exists only if the annotation canvas holds at least one
            // ArrowTextItem other than the one still pending, so a lone in-progress item does not
            // create the group.
            var hasArrowText = context.AnnotationCanvas
                .Children
                .OfType<ArrowTextItem>()
                .Any(item => !ReferenceEquals(item, context.PendingArrowText()));
            // The child index is passed to ResolveImageLayerName, so an image's fallback name
            // depends on its position among the ImageItem children.
            var imageLayers = context.ImageCanvas
                .Children
                .OfType<ImageItem>()
                .Select((item, index) =>
                    new PainterLayerItem(
                        PainterLayerKind.Image,
                        item,
                        ResolveImageLayerName(item, index),
                        item.IsDocumentSource
                            ? PainterLayerContentKind.SourceImage
                            : PainterLayerContentKind.AddedImage))
                .ToArray();
            imageLayerCount = imageLayers.Length;
            var drawingLayerItems = session.DrawingLayers
                .Select(layer => new PainterLayerItem(
                    PainterLayerKind.Drawing,
                    layer,
                    layer.Name,
                    GetDrawingLayerContentKind(layer)))
                .ToArray();
            drawingLayerCount = drawingLayerItems.Length;
            // Each adjustment item is created through a new PainterAdjustmentLayerController bound
            // to the same session.
            var adjustmentLayerItems = session.AdjustmentLayers
                .Select(adjustment => new PainterAdjustmentLayerController(session).CreateLayerItem(adjustment))
                .ToArray();
            var pendingLayerItems = context.IsSelectedAreaActive()
                ? new[] { CreatePendingSelectionLayer() }
                : Array.Empty<PainterLayerItem>();
            // Candidates are concatenated in a fixed order: images, drawings, adjustments, the
            // arrow-and-text group, then the pending selection. The sort below decides the final
            // order.
            var allLayers = imageLayers
                .Concat(drawingLayerItems)
                .Concat(adjustmentLayerItems)
                .Concat(hasArrowText
                    ? new[]
                    {
                        new PainterLayerItem(
                            PainterLayerKind.ArrowTextGroup,
                            context.AnnotationCanvas,
                            "Arrow + Text",
                            PainterLayerContentKind.Default)
                    }
                    : Enumerable.Empty<PainterLayerItem>())
                .Concat(pendingLayerItems)
                .ToArray();
            arrowTextChildren = hasArrowText;
            foreach (var layer in allLayers)
            {
                var identity = GetLayerIdentity(layer);
                // Pending selection and the arrow-and-text group are always pinned; every other
                // kind keeps its pin only if its identity was pinned in the previous list.
                layer.IsPinned = layer.Kind is
                    PainterLayerKind.PendingSelection or
                    PainterLayerKind.ArrowTextGroup ||
                    (previousPinned.TryGetValue(identity, out var wasPinned) && wasPinned);
            }
            candidatesTicks = Stopwatch.GetTimestamp() - candidateSw;

            var sortSw = Stopwatch.GetTimestamp();
            // An empty previous order, from a first build or a reset, switches the final tie-break
            // to the default sort key instead of GetLayerSortKey.
            var hasPreviousOrder = previousOrder.Count > 0;
            // Keys in order: pinned first, document-source images last within each pin group, then
            // previous position, then the sort key descending. Unknown layers get 0 and existing
            // ones previousIndex + 1, so with a previous order of A:0, B:1 a new C sorts as C(0),
            // A(1), B(2) and appears at the top.
            var rebuiltLayers = allLayers.OrderBy(layer => layer.IsPinned ? 0 : 1)
                .ThenBy(layer => IsDocumentSourceImageLayer(layer) ? 1 : 0)
                .ThenBy(layer => hasPreviousOrder && previousOrder.TryGetValue(GetLayerIdentity(layer), out var previousIndex)
                    ? previousIndex + 1
                    : 0)
                .ThenByDescending(layer => hasPreviousOrder
                    ? GetLayerSortKey(
                        layer,
                        session.ActiveDrawingLayer,
                        session.DrawingLayers,
                        context.AnnotationCanvas,
                        context.Ink)
                    : GetDefaultLayerSortKey(
                        layer,
                        session.ActiveDrawingLayer,
                        session.DrawingLayers,
                        context.AnnotationCanvas,
                        context.Ink))
                .ToArray();
            sortTicks = Stopwatch.GetTimestamp() - sortSw;

            var addSw = Stopwatch.GetTimestamp();
            // If the sorted items line up one-for-one with the current list, the existing objects
            // are kept and only their state is refreshed; otherwise the list is rebuilt.
            reusedExistingLayers = TryUpdateExistingLayers(
                painterLayers,
                rebuiltLayers,
                previousVisibility,
                previousMaskSelection,
                previousShapeMaskSelection,
                context);
            if (!reusedExistingLayers)
            {
                // Old items are unsubscribed before Clear so no handler stays attached to an item
                // that has left the list.
                var unsubscribeSw = Stopwatch.GetTimestamp();
                foreach (var layer in painterLayers)
                    context.UnsubscribeLayer(layer);
                unsubscribeTicks = Stopwatch.GetTimestamp() - unsubscribeSw;

                var clearSw = Stopwatch.GetTimestamp();
                painterLayers.Clear();
                clearTicks = Stopwatch.GetTimestamp() - clearSw;

                foreach (var layer in rebuiltLayers)
                    AddLayer(
                        layer,
                        painterLayers,
                        previousVisibility,
                        previousMaskSelection,
                        previousShapeMaskSelection,
                        context);
            }
            addTicks = Stopwatch.GetTimestamp() - addSw;

            var masksSw = Stopwatch.GetTimestamp();
            // Masks are applied only after the list is final, and ActiveMask is then re-resolved
            // from ActiveMaskLayer, becoming null when no mask layer is active.
            context.ApplyLayerMasks();
            session.ActiveMask = session.ActiveMaskLayer != null
                ? context.GetOrCreateLayerMask(session.ActiveMaskLayer)
                : null;
            masksTicks = Stopwatch.GetTimestamp() - masksSw;

            var visualsSw = Stopwatch.GetTimestamp();
            context.RefreshDrawingLayerVisuals(null);
            visualsTicks = Stopwatch.GetTimestamp() - visualsSw;
        }
        finally
        {
            // The flag is cleared before logging, so the log call runs outside rebuild mode even
            // when a stage threw.
            session.IsRebuildingPainterLayers = false;
            PainterDebug.Write(
                $"[Painter][LayerPerf][RebuildLayers] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalSw):0.###} " +
                $"snapshotMs={TicksToMilliseconds(snapshotTicks):0.###} " +
                $"unsubscribeMs={TicksToMilliseconds(unsubscribeTicks):0.###} " +
                $"clearMs={TicksToMilliseconds(clearTicks):0.###} " +
                $"candidatesMs={TicksToMilliseconds(candidatesTicks):0.###} " +
                $"sortMs={TicksToMilliseconds(sortTicks):0.###} " +
                $"addMs={TicksToMilliseconds(addTicks):0.###} " +
                $"masksMs={TicksToMilliseconds(masksTicks):0.###} " +
                $"visualsMs={TicksToMilliseconds(visualsTicks):0.###} " +
                $"reused={reusedExistingLayers} " +
                $"previousLayers={oldLayerCount} finalLayers={painterLayers.Count} " +
                $"images={imageLayerCount} drawings={drawingLayerCount} arrowText={arrowTextChildren} " +
                $"activeDrawing={(session.ActiveDrawingLayer != null ? GetDrawingLayerIdentity(session.ActiveDrawingLayer) : "null")} " +
                $"imageChildren={context.ImageCanvas.Children.Count}");
        }
    }

    /// <summary>
    /// Turns the panel order into z-indexes. Image elements and the annotation canvas get their
    /// index directly, adjustments store it as StackOrder, and only the active drawing layer moves
    /// the ink and soft-brush canvases.
    /// </summary>
    public void ApplyLayerOrder(
        ObservableCollection<PainterLayerItem> painterLayers,
        LayerStackContext context,
        bool refreshDrawingVisuals = true)
    {
        var totalSw = Stopwatch.GetTimestamp();
        // The panel lists layers top to bottom. Painter z-index must
        // therefore run in the opposite direction to the visual list.
        var bottomToTop = painterLayers.Reverse().ToArray();
        // Identities that GetLayerVisualZIndexes leaves out of the map are skipped by the loop
        // below and keep their current z-index.
        var zOrder = GetLayerVisualZIndexes(bottomToTop);
        var maxLayerZIndex = 0;
        var activeDrawingIdentity = session.ActiveDrawingLayer != null
            ? GetDrawingLayerIdentity(session.ActiveDrawingLayer)
            : "null";
        var oldInkZ = Panel.GetZIndex(context.Ink);
        var oldSoftZ = Panel.GetZIndex(context.SoftBrushLayer);
        var oldMarqueZ = Panel.GetZIndex(context.MarqueCanvas);

        foreach (var layer in painterLayers)
        {
            var identity = GetLayerIdentity(layer);
            if (!zOrder.TryGetValue(identity, out var zIndex))
                continue;

            // The maximum is taken before the kind checks, so inactive drawing layers still raise
            // it. It starts at 0, so the overlays below sit at 1 or higher even if every layer
            // index is negative.
            maxLayerZIndex = Math.Max(maxLayerZIndex, zIndex);
            switch (layer.Kind)
            {
                case PainterLayerKind.Image:
                    if (layer.Target is not UIElement element)
                        continue;
                    Panel.SetZIndex(element, zIndex);
                    break;

                case PainterLayerKind.Drawing:
                    // Inactive drawing layers need no z-index here; they are ordered by the zOrder
                    // map passed to RefreshDrawingLayerVisuals.
                    if (layer.Target != session.ActiveDrawingLayer)
                        continue;

                    // Soft brush and ink passes target the active drawing layer directly.
                    // Their intermediate canvases must move with that layer.
                    Panel.SetZIndex(context.SoftBrushLayer, zIndex);
                    Panel.SetZIndex(context.Ink, zIndex);
                    break;

                case PainterLayerKind.Adjustment:
                    if (layer.Target is not PainterAdjustmentLayer adjustment)
                        continue;
                    adjustment.StackOrder = zIndex;
                    break;

                case PainterLayerKind.ArrowTextGroup:
                    Panel.SetZIndex(context.AnnotationCanvas, zIndex);
                    break;
            }
        }

        // The two container canvases get fixed z-indexes regardless of the layer order.
        Panel.SetZIndex(context.ImageCanvas, 1);
        Panel.SetZIndex(context.DrawingLayersCanvas, 0);
        // Tool overlays are stacked above every layer. With maxLayerZIndex 5 they get soft preview
        // 6, marquee 7, shapes 8 and snap guides 9.
        Panel.SetZIndex(context.SoftBrushPreviewCanvas, maxLayerZIndex + 1);
        Panel.SetZIndex(context.MarqueCanvas, maxLayerZIndex + 2);
        Panel.SetZIndex(context.ShapeCanvas, maxLayerZIndex + 3);
        Panel.SetZIndex(context.SnapGuideCanvas, maxLayerZIndex + 4);
        PainterDebug.WriteVerbose(
            $"[Painter][LayerOrder][Strict] topToBottom={string.Join(" > ", painterLayers.Select(layer => $"{layer.DisplayName}:{layer.Kind}"))} " +
            $"z max={maxLayerZIndex} ink={Panel.GetZIndex(context.Ink)} annotations={Panel.GetZIndex(context.AnnotationCanvas)} marque={Panel.GetZIndex(context.MarqueCanvas)} imageHit={context.ImageCanvas?.IsHitTestVisible}");

        // Drawing layers are collected bottom to top, so the session list ends up in rendering
        // order.
        var drawingLayers = bottomToTop
            .Where(layer => layer.Kind == PainterLayerKind.Drawing)
            .Select(layer => layer.Target)
            .OfType<PainterDrawingLayer>()
            .ToArray();
        // The session list is replaced only when the panel holds exactly as many drawing items as
        // the session; if the counts differ its order is left as it was.
        if (drawingLayers.Length == session.DrawingLayers.Count)
        {
            session.DrawingLayers.Clear();
            session.DrawingLayers.AddRange(drawingLayers);
        }

        // Callers can pass false to skip the drawing-visual refresh when only z-indexes need
        // updating.
        if (refreshDrawingVisuals)
            context.RefreshDrawingLayerVisuals(zOrder);
        PainterDebug.Write(
            $"[Painter][LayerPerf][ApplyLayerOrder] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalSw):0.###} " +
            $"activeDrawing={activeDrawingIdentity} inkZ={oldInkZ}->{Panel.GetZIndex(context.Ink)} " +
            $"softZ={oldSoftZ}->{Panel.GetZIndex(context.SoftBrushLayer)} marqueZ={oldMarqueZ}->{Panel.GetZIndex(context.MarqueCanvas)} " +
            $"layers={painterLayers.Count} drawingLayers={session.DrawingLayers.Count} refreshVisuals={refreshDrawingVisuals} maxLayerZ={maxLayerZIndex}");
        PainterDebug.WriteVerbose(
            $"[Painter][LayerPerf][ApplyLayerOrder][Order] topToBottom={string.Join(" > ", painterLayers.Select(layer => $"{layer.DisplayName}:{layer.Kind}"))}");
    }

    /// <summary>
    /// Moves one item to another item's index. The move is dropped if either item is missing, both
    /// are at the same index, or any layer in the covered range is locked.
    /// </summary>
    public void MoveLayer(
        ObservableCollection<PainterLayerItem> painterLayers,
        PainterLayerItem source,
        PainterLayerItem target,
        Func<LayerOrderSnapshot> captureLayerOrder,
        Action applyLayerOrder,
        Action<LayerOrderSnapshot, LayerOrderSnapshot> commitLayerOrderChanged)
    {
        var sourceIndex = painterLayers.IndexOf(source);
        var targetIndex = painterLayers.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        if (LayerOrderMoveTouchesLockedLayer(painterLayers, sourceIndex, targetIndex))
        {
            return;
        }

        // Order snapshots are taken before the move and again after pinned order and z-indexes are
        // enforced, so the committed pair shows what the user actually ends up seeing.
        var before = captureLayerOrder();
        painterLayers.Move(sourceIndex, targetIndex);
        EnforcePinnedLayerOrder(painterLayers);
        applyLayerOrder();
        commitLayerOrderChanged(before, captureLayerOrder());
    }

    /// <summary>
    /// Checks every index between the two positions, inclusive, because a move shifts all of them.
    /// Moving from 4 to 1 examines indices 1, 2, 3 and 4.
    /// </summary>
    private bool LayerOrderMoveTouchesLockedLayer(
        ObservableCollection<PainterLayerItem> painterLayers,
        int sourceIndex,
        int targetIndex)
    {
        var first = Math.Min(sourceIndex, targetIndex);
        var last = Math.Max(sourceIndex, targetIndex);
        for (var index = first; index <= last; index++)
        {
            var layer = painterLayers[index];
            // A layer counts as locked if either its item flag or LayerIsLocked reports it.
            if (layer.IsLocked || LayerIsLocked(layer))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Records the list order as identity strings plus the current z-index of every UIElement
    /// target. ToDictionary throws on a repeated key, so each UIElement may be the target of only
    /// one item.
    /// </summary>
    public LayerOrderSnapshot CaptureLayerOrder(
        ObservableCollection<PainterLayerItem> painterLayers)
    {
        return new LayerOrderSnapshot(
            painterLayers.Select(GetLayerIdentity).ToArray(),
            painterLayers
                .Where(layer => layer.Target is UIElement)
                .ToDictionary(
                    layer => (UIElement)layer.Target!,
                    layer => Panel.GetZIndex((UIElement)layer.Target!)));
    }

    /// <summary>
    /// Z-indexes are written back first, then the list is reordered to match the snapshot, and last
    /// the caller's order and preview callbacks run.
    /// </summary>
    public void RestoreLayerOrder(
        ObservableCollection<PainterLayerItem> painterLayers,
        LayerOrderSnapshot snapshot,
        Action applyLayerOrder,
        Action refreshLayerPreviews)
    {
        foreach (var (element, zIndex) in snapshot.ZIndexes)
            Panel.SetZIndex(element, zIndex);

        var currentIdentities = painterLayers
            .Select(GetLayerIdentity)
            .ToHashSet();
        // Identities that are no longer present are dropped, so the positions refer only to
        // surviving layers, and layers missing from the snapshot drift below them.
        var desiredIdentities = snapshot.LayerIdentities
            .Where(currentIdentities.Contains)
            .ToArray();
        // Each desired identity is moved to its index in turn. Current [C,A,B] with desired [A,B]
        // becomes [A,C,B] after A, then [A,B,C] after B.
        for (var desiredIndex = 0; desiredIndex < desiredIdentities.Length; desiredIndex++)
        {
            var identity = desiredIdentities[desiredIndex];
            // Looks up the first item with this identity in the list as it now stands, since
            // earlier moves shift the positions.
            var currentIndex = painterLayers
                .Select((layer, index) => new { Layer = layer, Index = index })
                .FirstOrDefault(item => GetLayerIdentity(item.Layer) == identity)
                ?.Index;
            if (currentIndex.HasValue && currentIndex.Value != desiredIndex)
                painterLayers.Move(currentIndex.Value, desiredIndex);
        }

        applyLayerOrder();
        refreshLayerPreviews();
    }

    /// <summary>
    /// State is restored before SubscribeLayer and before the item joins the list, so restored
    /// values are already set when the subscription and the collection see the item.
    /// </summary>
    private void AddLayer(
        PainterLayerItem layer,
        ObservableCollection<PainterLayerItem> painterLayers,
        IReadOnlyDictionary<string, bool> previousVisibility,
        IReadOnlyDictionary<string, bool> previousMaskSelection,
        IReadOnlyDictionary<string, bool> previousShapeMaskSelection,
        LayerStackContext context)
    {
        ApplyLayerState(
            layer,
            previousVisibility,
            previousMaskSelection,
            previousShapeMaskSelection,
            context);
        context.SubscribeLayer(layer);
        painterLayers.Add(layer);
    }

    /// <summary>
    /// Reuse is allowed only when counts match, identities match position by position, and drawing
    /// and adjustment items also wrap the same model object. Other kinds are compared by identity
    /// alone.
    /// </summary>
    private bool TryUpdateExistingLayers(
        ObservableCollection<PainterLayerItem> painterLayers,
        IReadOnlyList<PainterLayerItem> allLayers,
        IReadOnlyDictionary<string, bool> previousVisibility,
        IReadOnlyDictionary<string, bool> previousMaskSelection,
        IReadOnlyDictionary<string, bool> previousShapeMaskSelection,
        LayerStackContext context)
    {
        if (painterLayers.Count != allLayers.Count)
            return false;

        for (var index = 0; index < allLayers.Count; index++)
        {
            if (!string.Equals(
                    GetLayerIdentity(painterLayers[index]),
                    GetLayerIdentity(allLayers[index]),
                    StringComparison.Ordinal))
                return false;

            if (painterLayers[index].Kind == PainterLayerKind.Drawing &&
                !ReferenceEquals(painterLayers[index].Target, allLayers[index].Target))
                return false;

            if (painterLayers[index].Kind == PainterLayerKind.Adjustment &&
                !ReferenceEquals(painterLayers[index].Target, allLayers[index].Target))
                return false;
        }

        // Nothing is changed until the checks above have all passed, so a failed check leaves the
        // existing items untouched for the full rebuild.
        for (var index = 0; index < allLayers.Count; index++)
        {
            var layer = painterLayers[index];
            // Pin state comes from the freshly computed item, since pinning is recalculated on
            // each rebuild, and the other state comes from the snapshots.
            layer.IsPinned = allLayers[index].IsPinned;
            ApplyLayerState(
                layer,
                previousVisibility,
                previousMaskSelection,
                previousShapeMaskSelection,
                context);
        }

        return true;
    }

    /// <summary>
    /// Maps each identity to the selected flag. When two items share an identity, the later item's
    /// value wins.
    /// </summary>
    private static Dictionary<string, bool> BuildLayerStateSnapshot(
        IEnumerable<PainterLayerItem> layers,
        Func<PainterLayerItem, bool> valueSelector)
    {
        var snapshot = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var layer in layers)
            snapshot[GetLayerIdentity(layer)] = valueSelector(layer);
        return snapshot;
    }

    /// <summary>
    /// Maps each identity to its list position. When identities repeat, the first position is kept
    /// while the counter keeps advancing, so [A,B,A] gives A:0 and B:1.
    /// </summary>
    private static Dictionary<string, int> BuildLayerOrderSnapshot(
        IEnumerable<PainterLayerItem> layers)
    {
        var snapshot = new Dictionary<string, int>(StringComparer.Ordinal);
        var index = 0;
        foreach (var layer in layers)
        {
            var identity = GetLayerIdentity(layer);
            if (!snapshot.ContainsKey(identity))
                snapshot[identity] = index;
            index++;
        }

        return snapshot;
    }
}
