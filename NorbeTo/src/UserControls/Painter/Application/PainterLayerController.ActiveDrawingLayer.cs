/*
 * Decides which drawing layer owns the shared editing surfaces, the InkCanvas input surface and
 * the soft-brush pixel layer, and copies layer content between those surfaces and the session's
 * layer objects. Switching layers first copies the outgoing layer's strokes and pixels back from
 * the surface when the session's dirty flags ask for it, may render a full bitmap for that layer,
 * then points the session at the new layer, loads its content onto the surface, and reapplies
 * visibility and masks. The two dirty flags on the session are the shared state: sync clears them
 * after copying out, and load clears them after copying in. Each step is timed with Stopwatch and
 * reported through PainterDebug.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed partial class PainterLayerController
{
  /// <summary>
  /// Switches drawing layers without rendering thumbnails.
  /// Previews are rendered later/lazily by panels.
  /// </summary>
  public void SetActiveDrawingLayer(
      PainterDrawingLayer layer,
      DrawingLayerContext context)
  {
    // Taken once at entry so both the early-return path and the full switch report total elapsed
    // time.
    var total = Stopwatch.GetTimestamp();

    // Reselecting the current layer skips sync and load, so the surface is not reloaded from
    // stored strokes and pixels that may lag behind unsynced edits; only visibility is reapplied.
    if (ReferenceEquals(session.ActiveDrawingLayer, layer))
    {
      ApplyActiveDrawingLayerVisibility(layer, context);

      PainterDebug.Write($"[Painter][LayerSelect][Drawing][SkipSame] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} strokes={layer.Strokes.Count} hasPixels={layer.Pixels is not null} fullCached={layer.FullBitmap is not null} thumbCached={layer.ThumbnailPreview is not null} mask={DescribeDrawingMask(layer, context)} inkMask={PainterMaskController.DescribeOpacityMask(context.Ink)} softMask={PainterMaskController.DescribeOpacityMask(context.SoftBrushLayer)}");
      PainterDebug.Write($"[Painter][LayerPerf][SetActiveDrawing][SkipSame] layer={layer.Name}/{GetDrawingLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - total):0.###}");
      return;
    }

    var previousLayer = session.ActiveDrawingLayer;

    PainterDebug.Write($"[Painter][LayerSelect][Drawing][Begin] from={(previousLayer is null ? "null" : previousLayer.Name + "/" + GetDrawingLayerIdentity(previousLayer))} to={layer.Name}/{GetDrawingLayerIdentity(layer)} fromCache={(previousLayer is null ? "null" : $"full={previousLayer.FullBitmap is not null} thumb={previousLayer.ThumbnailPreview is not null}")} toCache=full={layer.FullBitmap is not null} thumb={layer.ThumbnailPreview is not null} toMask={DescribeDrawingMask(layer, context)}");

    // Captured before any rendering so the perf log can compare cache state before and after this
    // call.
    bool previousHadFullBefore = previousLayer?.FullBitmap is not null;

    var syncTime = Stopwatch.GetTimestamp();
    // Must run while session.ActiveDrawingLayer still points at the outgoing layer, because sync
    // writes into whichever layer is active; after the reassignment below it would copy the old
    // surface into the new layer.
    SyncActiveDrawingLayerFromSurface(force: false, context: context);
    var syncTicks = Stopwatch.GetTimestamp() - syncTime;

    // Render a full cache for the previous layer only when it has none
    // and cannot be shown through its pixel-only visual.
    long previousPreviewTicks = 0;
    // False when there is no previous layer, which also keeps the render branch below from running
    // on the first selection.
    bool previousUsesPixelOnlyVisual = previousLayer is not null && CanUsePixelOnlyVisual(previousLayer, context);
    if (previousLayer is not null && previousLayer.FullBitmap is null && !previousUsesPixelOnlyVisual)
    {
      var previewTime = Stopwatch.GetTimestamp();
      previousLayer.FullBitmap = RenderDrawingLayerBitmap(previousLayer, context);
      previousPreviewTicks = Stopwatch.GetTimestamp() - previewTime;
    }

    // The identity is updated together with the reference so both always name the same layer.
    session.ActiveDrawingLayer = layer;
    session.ActiveMainLayerIdentity = GetDrawingLayerIdentity(layer);

    var loadTime = Stopwatch.GetTimestamp();
    // Reads from session.ActiveDrawingLayer, so it has to follow the reassignment above; it also
    // clears both dirty flags, so freshly loaded content is not treated as pending edits.
    LoadActiveDrawingLayerToSurface(context);
    var loadTicks = Stopwatch.GetTimestamp() - loadTime;

    // Runs after the load so visibility reflects the new layer's IsVisible and whether the active
    // mask targets it.
    ApplyActiveDrawingLayerVisibility(layer, context);

    var maskTime = Stopwatch.GetTimestamp();
    // Masks are applied last, once the surfaces' visibility and content are in place.
    context.ApplyLayerMasks();
    var maskTicks = Stopwatch.GetTimestamp() - maskTime;

    PainterDebug.Write($"[Painter][LayerSelect][Drawing][End] active={layer.Name}/{GetDrawingLayerIdentity(layer)} strokes={layer.Strokes.Count} hasPixels={layer.Pixels is not null} fullCached={layer.FullBitmap is not null} thumbCached={layer.ThumbnailPreview is not null} mask={DescribeDrawingMask(layer, context)} inkMask={PainterMaskController.DescribeOpacityMask(context.Ink)} softMask={PainterMaskController.DescribeOpacityMask(context.SoftBrushLayer)} inkZ={Panel.GetZIndex(context.Ink)} softZ={Panel.GetZIndex(context.SoftBrushLayer)}");
    PainterDebug.Write($"[Painter][LayerPerf][SetActiveDrawing] from={(previousLayer is null ? "null" : previousLayer.Name + "/" + GetDrawingLayerIdentity(previousLayer))} to={layer.Name}/{GetDrawingLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - total):0.###} syncMs={TicksToMilliseconds(syncTicks):0.###} prevRenderMs={TicksToMilliseconds(previousPreviewTicks):0.###} loadMs={TicksToMilliseconds(loadTicks):0.###} masksMs={TicksToMilliseconds(maskTicks):0.###} scheduleMs=0 prevHadFullBefore={previousHadFullBefore} prevUsesPixelVisual={previousUsesPixelOnlyVisual} prevHasFullAfter={previousLayer?.FullBitmap is not null} toFull={layer.FullBitmap is not null} toPixels={layer.Pixels is not null} toStrokes={layer.Strokes.Count}");
  }

  /// <summary>
  /// Derives the mask flags from the session: showDrawingMaskTarget is true only when the active
  /// mask's target is this exact layer instance, while allowMaskEditingInput is true whenever any
  /// mask layer is active, whatever its target.
  /// </summary>
  private void ApplyActiveDrawingLayerVisibility(
      PainterDrawingLayer layer,
      DrawingLayerContext context)
  {
    bool showDrawingMaskTarget =
        session.ActiveMaskLayer?.Target is PainterDrawingLayer maskTargetDrawingLayer &&
        ReferenceEquals(maskTargetDrawingLayer, layer);

    bool allowMaskEditingInput =
        session.ActiveMaskLayer is not null;

    ApplyActiveDrawingLayerVisibility(layer.IsVisible, context, allowMaskEditingInput, showDrawingMaskTarget);
  }

  private static void ApplyActiveDrawingLayerVisibility(
      bool isVisible,
      DrawingLayerContext context,
      bool allowMaskEditingInput,
      bool showDrawingMaskTarget)
  {
    // Example: a hidden layer whose mask is active shows both surfaces at opacity 0, so
    // mask-editing input still reaches the surface while the layer's own pixels stay invisible; a
    // hidden layer with no active mask collapses both surfaces.
    bool showPixelSurface = isVisible || showDrawingMaskTarget;
    bool showInputSurface = isVisible || allowMaskEditingInput;

    double surfaceOpacity = isVisible ? 1 : 0;

    // The context setters and the direct Visibility writes below are given the same flags, so they
    // stay consistent with each other.
    context.SetSoftBrushLayerVisible(showPixelSurface);
    context.SetDrawingInputSurfaceVisible(showInputSurface);

    // Lower surface: pixel/offscreen rendering, including drawing-layer-mask target.
    context.SoftBrushLayer.Visibility = showPixelSurface ? Visibility.Visible : Visibility.Collapsed;
    context.SoftBrushLayer.Opacity = surfaceOpacity;

    // Upper surface: InkCanvas/mouse input.
    // Keep it collapsed when the selected drawing layer is hidden and no mask is active.
    context.Ink.Visibility = showInputSurface ? Visibility.Visible : Visibility.Collapsed;
    context.Ink.Opacity = surfaceOpacity;
  }


  /// <summary>
  /// Same visibility rules for a LayerStackContext, except that the caller supplies isVisible and
  /// the mask target is compared with the session's active drawing layer rather than with a
  /// parameter; this variant also logs the result.
  /// </summary>
  private void ApplyActiveDrawingLayerVisibility(
      bool isVisible,
      LayerStackContext context)
  {
    bool showDrawingMaskTarget =
        session.ActiveMaskLayer?.Target is PainterDrawingLayer maskTargetDrawingLayer &&
        ReferenceEquals(maskTargetDrawingLayer, session.ActiveDrawingLayer);

    bool allowMaskEditingInput = session.ActiveMaskLayer is not null;
    bool showPixelSurface = isVisible || showDrawingMaskTarget;
    bool showInputSurface = isVisible || allowMaskEditingInput;

    double surfaceOpacity = isVisible ? 1 : 0;

    context.SetSoftBrushLayerVisible(showPixelSurface);
    context.SetDrawingInputSurfaceVisible(showInputSurface);

    context.SoftBrushLayer.Visibility = showPixelSurface ? Visibility.Visible : Visibility.Collapsed;
    context.SoftBrushLayer.Opacity = surfaceOpacity;

    context.Ink.Visibility = showInputSurface ? Visibility.Visible : Visibility.Collapsed;
    context.Ink.Opacity = surfaceOpacity;

    PainterDebug.Write($"[Painter][LayerVisibility][ActiveSurface] activeDrawing={(session.ActiveDrawingLayer is null ? "null" : GetDrawingLayerIdentity(session.ActiveDrawingLayer))} drawingVisible={isVisible} activeMask={(session.ActiveMaskLayer is null ? "null" : GetLayerIdentity(session.ActiveMaskLayer))} showInputSurface={showInputSurface} showPixelSurface={showPixelSurface} surfaceOpacity={surfaceOpacity:0.##}");
  }

  public void SyncActiveDrawingLayerFromSurface(
      bool force,
      DrawingLayerContext context)
  {
    // Without an active layer or ink surface nothing is copied and the dirty flags are left
    // untouched.
    if (session.ActiveDrawingLayer is null || context.Ink is null)
      return;

    // Without force, a call with both flags clear returns here; with force, strokes and pixels are
    // both copied whatever the flags say.
    if (!force
        && !session.ActiveDrawingLayerStrokesNeedSync
        && !session.ActiveDrawingLayerPixelsNeedSync)
    {
      PainterDebug.Write($"[Painter][LayerPerf][SyncActive][Skip] layer={session.ActiveDrawingLayer.Name}/{GetDrawingLayerIdentity(session.ActiveDrawingLayer)} force={force} strokesDirty={session.ActiveDrawingLayerStrokesNeedSync} pixelsDirty={session.ActiveDrawingLayerPixelsNeedSync}");
      return;
    }

    var total = Stopwatch.GetTimestamp();
    long strokesTicks = 0;
    long pixelsTicks = 0;
    // Before-values let the log show how the stroke count and pixel presence changed.
    var strokesBefore = session.ActiveDrawingLayer.Strokes.Count;
    var pixelsBefore = session.ActiveDrawingLayer.Pixels is not null;

    if (force || session.ActiveDrawingLayerStrokesNeedSync)
    {
      var t0 = Stopwatch.GetTimestamp();
      // Replaces the layer's stroke collection wholesale with a copy of the surface's current
      // strokes, rather than merging.
      session.ActiveDrawingLayer.Strokes = PainterHistoryHelpers.CloneStrokes(context.Ink.Strokes);
      strokesTicks = Stopwatch.GetTimestamp() - t0;
    }

    if (force || session.ActiveDrawingLayerPixelsNeedSync)
    {
      var t0 = Stopwatch.GetTimestamp();
      // Pixels are likewise replaced by a fresh capture of the pixel surface.
      session.ActiveDrawingLayer.Pixels = context.CaptureLayerPixels();
      pixelsTicks = Stopwatch.GetTimestamp() - t0;
    }

    // Called after either copy, so any cached render of this layer is invalidated once per sync.
    session.ActiveDrawingLayer.InvalidateRenderCache();

    PainterDebug.Write($"[Painter][LayerPerf][SyncActive] layer={session.ActiveDrawingLayer.Name}/{GetDrawingLayerIdentity(session.ActiveDrawingLayer)} force={force} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - total):0.###} strokesMs={TicksToMilliseconds(strokesTicks):0.###} pixelsMs={TicksToMilliseconds(pixelsTicks):0.###} strokesDirty={session.ActiveDrawingLayerStrokesNeedSync} pixelsDirty={session.ActiveDrawingLayerPixelsNeedSync} strokes={strokesBefore}->{session.ActiveDrawingLayer.Strokes.Count} pixels={pixelsBefore}->{session.ActiveDrawingLayer.Pixels is not null} inkStrokes={context.Ink.Strokes.Count} cacheInvalidated=True");

    // Flags are cleared only after the log line, so the log records the values that drove this
    // sync.
    session.ActiveDrawingLayerStrokesNeedSync = false;
    session.ActiveDrawingLayerPixelsNeedSync = false;
  }

  public void LoadActiveDrawingLayerToSurface(DrawingLayerContext context)
  {
    if (session.ActiveDrawingLayer is null || context.Ink is null)
      return;

    var total = Stopwatch.GetTimestamp();
    var inkTimestamp = Stopwatch.GetTimestamp();
    // Strokes and pixels both come from the active layer; Pixels may be null and is passed through
    // unchanged.
    context.RestoreInkStrokes(session.ActiveDrawingLayer.Strokes);
    var inkTicks = Stopwatch.GetTimestamp() - inkTimestamp;

    var pixelsTimestamp = Stopwatch.GetTimestamp();
    context.RestoreLayerPixels(session.ActiveDrawingLayer.Pixels);
    var pixelsTicks = Stopwatch.GetTimestamp() - pixelsTimestamp;

    PainterDebug.Write($"[Painter][LayerPerf][LoadActive] layer={session.ActiveDrawingLayer.Name}/{GetDrawingLayerIdentity(session.ActiveDrawingLayer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - total):0.###} inkMs={TicksToMilliseconds(inkTicks):0.###} pixelsMs={TicksToMilliseconds(pixelsTicks):0.###} strokes={session.ActiveDrawingLayer.Strokes.Count} hasPixels={session.ActiveDrawingLayer.Pixels is not null}");

    // The surface now mirrors the layer exactly, so nothing is pending sync.
    session.ActiveDrawingLayerStrokesNeedSync = false;
    session.ActiveDrawingLayerPixelsNeedSync = false;
  }

  /// <summary>
  /// Empties the layer list and active selection and restarts the id counter at 1; the dirty flags
  /// and the surfaces are not touched here.
  /// </summary>
  public void ResetDrawingLayers()
  {
    session.DrawingLayers.Clear();
    session.ActiveDrawingLayer = null;
    session.ActiveMainLayerIdentity = null;
    session.NextDrawingLayerId = 1;
  }



}
