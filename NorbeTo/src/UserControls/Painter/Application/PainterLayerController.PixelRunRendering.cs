/*
 * Renders a consecutive run of pixel drawing layers as one composite bitmap, shown through a
 * single Image on the canvas. The pending run is drained and given a key from its layer ids and a
 * signature from the context. Its bitmap comes from the session cache, an incremental composite or
 * a full render, and timing and counts are added to the shared accumulator. The member layers drop
 * their own bitmaps and join the retained set. The run's Image is then reused by key or created,
 * sized to the painter bitmap, given the bitmap and placed at the z-index of the run's last layer.
 */
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using NorbeTo.UserControls.Painter.History.Commands;
using UiImage = System.Windows.Controls.Image;
using UiMenu = System.Windows.Controls.Menu;
using Microsoft.Win32;

namespace NorbeTo.UserControls.Painter.Application;
internal sealed partial class PainterLayerController
{
    private void RenderPixelDrawingLayerRunVisual(
        List<PainterDrawingLayer> pendingPixelRun,
        int outsideGroupCount,
        DrawingLayerContext context,
        ref PrimaryRenderAccumulator accumulator,
        Dictionary<string, System.Windows.Controls.Image> existingRunVisuals,
        ISet<PainterDrawingLayer> retainedLayers,
        ISet<string> retainedRunKeys,
        IReadOnlySet<PainterDrawingLayer> visibleContentDrawingLayers,
        IReadOnlyDictionary<string, int> zByIdentity)
    {
        if (pendingPixelRun.Count == 0)
        {
            return;
        }

        var orderedLayers = pendingPixelRun.ToArray();
        // Clearing the caller's list lets it start collecting the next run, while the array keeps
        // this run's layer order.
        pendingPixelRun.Clear();

        // For example, layers a and b give "pixel-run:a,b", so the visual is matched by membership
        // and order while the signature selects the bitmap.
        var runKey = "pixel-run:" + string.Join(",", orderedLayers.Select(layer => layer.Id));
        var signature = CreateVisibleDrawingLayersSignature(orderedLayers, context);
        var cacheHit = session.DrawingLayerRunBitmapCache.TryGetValue(signature, out var runBitmap);
        var renderStartedAt = Stopwatch.GetTimestamp();

        var usedIncrementalComposite = false;
        if (!cacheHit)
        {
            // 変更のない下位リージョンを流用し、変更のみ合成して積むり直す
            runBitmap = TryRenderPixelDrawingLayerRunBitmapIncremental(orderedLayers, signature, context, out usedIncrementalComposite)
                ?? RenderPixelDrawingLayerRunBitmap(orderedLayers, context);
            // Only misses add render time, so cache hits cost nothing in these statistics.
            accumulator.RenderTicks += Stopwatch.GetTimestamp() - renderStartedAt;
            accumulator.CacheMisses++;
            if (usedIncrementalComposite)
            {
                accumulator.IncrementalComposites++;
            }
        }

        // run 内レイヤは photo / VisualTree の Image として保持しない
        foreach (var layer in orderedLayers)
        {
            // These per-layer bitmaps are cleared even when no run bitmap is produced below.
            layer.FullBitmap = null;
            layer.PixelDisplayBitmap = null;
            retainedLayers.Add(layer);
        }

        // The layers are already retained, so a null bitmap only leaves the run without a visual.
        if (runBitmap is null)
        {
            return;
        }

        // 個別の遅延描画キャッシュにも流用できるよう run bitmap を登録する
        CacheDrawingLayerRunBitmap(signature, runBitmap);

        if (!existingRunVisuals.TryGetValue(runKey, out var runVisual))
        {
            runVisual = new System.Windows.Controls.Image
            {
                IsHitTestVisible = false,
                Tag = new DrawingLayerRunVisualTag(runKey)
            };
            context.ImageCanvas.Children.Add(runVisual);
            accumulator.AddedVisuals++;
        }
        else if (runVisual.Visibility != Visibility.Visible)
        {
            PainterDebug.WriteVerbose($"[Painter][LayerFlicker][RunVisualShown] key={runKey} previous={runVisual.Visibility}");
        }

        retainedRunKeys.Add(runKey);
        accumulator.RunVisuals++;
        accumulator.RunLayers += orderedLayers.Length;
        // The bitmap is recorded as the sole output only when this run covers every visible
        // content layer and no individual visual has been counted.
        if (orderedLayers.Length == visibleContentDrawingLayers.Count
            && accumulator.IndividualVisuals == 0)
        {
            accumulator.OnlyRunBitmap = runBitmap;
            accumulator.OnlyRunSignature = signature;
        }

        runVisual.Visibility = Visibility.Visible;
        // The change is counted before assignment, so reassigning the same bitmap is not reported
        // as a change.
        if (!ReferenceEquals(runVisual.Source, runBitmap))
        {
            accumulator.SourceChanges++;
        }
        runVisual.Source = runBitmap;
        runVisual.OpacityMask = null;
        runVisual.CacheMode ??= new System.Windows.Media.BitmapCache();
        runVisual.Width = context.PainterBitmapWidth;
        runVisual.Height = context.PainterBitmapHeight;
        runVisual.Stretch = System.Windows.Media.Stretch.Fill;

        // If the last layer's identity has no entry, the visual keeps whatever z-index it already
        // had.
        if (zByIdentity.TryGetValue(GetDrawingLayerIdentity(orderedLayers[^1]), out var zIndex))
        {
            System.Windows.Controls.Panel.SetZIndex(runVisual, zIndex);
        }
    }
}
