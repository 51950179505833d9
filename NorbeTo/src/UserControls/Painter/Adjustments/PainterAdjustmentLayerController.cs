/*
 * Creates adjustment layers of three kinds and keeps them in the session's AdjustmentLayers list,
 * which every other method here adds to, reads, removes from or replaces. A new layer gets a
 * StackOrder worked out from the selected index and the count of the given layer list, and that
 * list itself is left unchanged. Snapshot capture and restore copy and rebuild the whole session
 * list. CreateLayerItem wraps a layer as an adjustment-kind PainterLayerItem.
 */
#nullable enable
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using NorbeTo.UserControls.Painter.Application;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal sealed class PainterAdjustmentLayerController
{
    private readonly PainterSession session;

    public PainterAdjustmentLayerController(PainterSession session)
    {
        this.session = session;
    }

    public PainterAdjustmentLayer AddHueSaturation(ObservableCollection<PainterLayerItem> painterLayers, int selectedIndex)
    {
        return Add(painterLayers, selectedIndex, "Hue / Saturation", PainterAdjustmentKind.HueSaturation);
    }

    public PainterAdjustmentLayer AddBrightnessContrast(ObservableCollection<PainterLayerItem> painterLayers, int selectedIndex)
    {
        return Add(painterLayers, selectedIndex, "Brightness / Contrast", PainterAdjustmentKind.BrightnessContrast);
    }

    public PainterAdjustmentLayer AddColorBalance(ObservableCollection<PainterLayerItem> painterLayers, int selectedIndex)
    {
        return Add(painterLayers, selectedIndex, "Color Balance", PainterAdjustmentKind.ColorBalance);
    }

    private PainterAdjustmentLayer Add(
        ObservableCollection<PainterLayerItem> painterLayers,
        int selectedIndex,
        string name,
        PainterAdjustmentKind kind)
    {
        var layer = new PainterAdjustmentLayer(Guid.NewGuid(), name, kind);
        // A negative index maps to 0, and an index past the end is clamped to the list count, so
        // the insert position stays between 0 and Count.
        var insertIndex = selectedIndex >= 0 ? Math.Clamp(selectedIndex, 0, painterLayers.Count) : 0;
        var upper = ((painterLayers.Count - insertIndex) + 1) * 100;
        var lower = (painterLayers.Count - insertIndex) * 100;
        // The gap between upper and lower is always 100, so StackOrder always lands 50 into the
        // band for the insert position: with 3 items and index 1, lower is 200, upper 300, and
        // StackOrder 250.
        layer.StackOrder = lower + Math.Max(1, (upper - lower) / 2);
        session.AdjustmentLayers.Add(layer);
        return layer;
    }

    public void Remove(PainterAdjustmentLayer layer)
    {
        session.AdjustmentLayers.Remove(layer);
    }

    public PainterAdjustmentLayerSnapshot[] CaptureSnapshots()
    {
        return session.AdjustmentLayers
            .Select(static layer => layer.CaptureSnapshot())
            .ToArray();
    }

    public void RestoreSnapshots(IReadOnlyList<PainterAdjustmentLayerSnapshot> snapshots)
    {
        // Clearing first makes the session list match the snapshots in count and order, and an
        // empty list leaves no adjustment layers.
        session.AdjustmentLayers.Clear();
        foreach (var snapshot in snapshots)
        {
            session.AdjustmentLayers.Add(PainterAdjustmentLayer.Restore(snapshot));
        }
    }

    public void Reset()
    {
        session.AdjustmentLayers.Clear();
    }

    /// <summary>
    /// The item takes the layer's Name and IsClipped as they are at the time of the call and hides
    /// the main thumbnail.
    /// </summary>
    public PainterLayerItem CreateLayerItem(PainterAdjustmentLayer layer)
    {
        return new PainterLayerItem(
            PainterLayerKind.Adjustment,
            layer,
            layer.Name,
            PainterLayerContentKind.Adjustment)
        {
            IsMainThumbnailVisible = false,
            IconKind = PainterLayerIconKind.Adjustment,
            IsClipped = layer.IsClipped
        };
    }
}
