/*
 * Applies the painter's visible adjustment layers as one GPU pixel-shader effect on each content
 * element that lies below them, and keeps a bitmap cache on a composite element while any such
 * effect is active. TryApply rebuilds everything: it gathers the adjustments in stack order,
 * captures the drawable targets, works out which adjustments cover each target, and assigns a
 * PainterAdjustmentStackEffect with up to four stages. TryRefreshParameters, TryRefreshMask and
 * TryRefreshTargetMasks then update those effects in place, relying on the target, stage and
 * identity bookkeeping that TryApply recorded. The composite cache fields are shared by the apply,
 * clear, suspend/resume and scale methods; the element's own CacheMode is remembered so it can be
 * put back.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using NorbeTo.UserControls.Painter.Application;
using Point4D = System.Windows.Media.Media3D.Point4D;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal sealed partial class PainterAdjustmentVisualController
{
    /// <summary>
    /// Matches the four mask slots (Mask1 to Mask4) on the effect. A target that would need more
    /// stages makes the whole apply fail.
    /// </summary>
    private const int MaximumShaderStages = 4;
    /// <summary>
    /// A frozen, shared, fully opaque mask. It is used when no mask brush is supplied and to fill
    /// unused stage slots, so the adjustment shows everywhere.
    /// </summary>
    private static readonly ImageBrush WhiteMaskBrush = CreateWhiteMaskBrush();
    /// <summary>
    /// Elements that currently carry an effect set by this controller. ClearShaderEffects walks
    /// this set to remove them.
    /// </summary>
    private readonly HashSet<FrameworkElement> _effectTargets = [];
    /// <summary>
    /// One record per effect built by TryApply. The in-place refresh methods read this list to find
    /// each target's stage order and viewbox.
    /// </summary>
    private readonly List<AppliedEffect> _appliedEffects = [];
    /// <summary>
    /// Identities of every visible non-neutral adjustment at the last apply, even ones that
    /// produced no stage. TryRefreshParameters compares against this set to detect structural
    /// changes.
    /// </summary>
    private readonly HashSet<string> _appliedNonNeutralAdjustmentIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Element whose CacheMode was replaced with a BitmapCache. It is null when no composite cache
    /// is installed.
    /// </summary>
    private FrameworkElement? _compositeCacheTarget;
    /// <summary>
    /// The target's CacheMode from before the BitmapCache was installed. It is written back on
    /// restore and during a suspend.
    /// </summary>
    private CacheMode? _originalCompositeCacheMode;
    /// <summary>
    /// True while a content move has put the original CacheMode back temporarily.
    /// </summary>
    private bool _compositeCacheSuspended;
    /// <summary>
    /// Last clamped render scale. Resume uses it to rebuild the cache, and it returns to 1 on
    /// restore.
    /// </summary>
    private double _compositeCacheRenderAtScale = 1d;
    /// <summary>
    /// Last logged target signature, kept so identical diagnostics are not written twice in a row.
    /// </summary>
    private string? _lastTargetDiagnostics;

    public int ActiveEffectTargetCount => _effectTargets.Count;

    /// <summary>
    /// Returns one line with the target count and a description of each effect target, labelled
    /// effect1, effect2 and so on in set enumeration order.
    /// </summary>
    public string BuildActiveEffectDiagnostics()
    {
        if (_effectTargets.Count == 0)
        {
            return "effectTargets=0";
        }

        return $"effectTargets={_effectTargets.Count} " +
            string.Join(" | ", _effectTargets.Select((target, index) => DescribeElement($"effect{index + 1}", target)));
    }

    /// <summary>
    /// Rebuilds every adjustment effect from scratch. It returns false with a fallbackReason, and
    /// all effects and the cache cleared, when the hardware cannot run the shader or any target
    /// needs more than MaximumShaderStages stages. It returns true otherwise, including when no
    /// adjustment is visible.
    /// </summary>
    public bool TryApply(
        ObservableCollection<PainterLayerItem> painterLayers,
        Canvas imageCanvas,
        Canvas drawingLayersCanvas,
        Image softBrushLayer,
        InkCanvas ink,
        Canvas annotationCanvas,
        FrameworkElement compositeCacheTarget,
        bool hasSoftBrushPixels,
        int painterWidth,
        int painterHeight,
        double compositeRenderAtScale,
        Func<string, Rect?, Brush?> createAdjustmentMaskBrush,
        out string? fallbackReason)
    {
        // Only the shader effects are cleared here, not the composite cache, so
        // EnsureCompositeCache can keep the existing BitmapCache if the same target still needs
        // it.
        ClearShaderEffects();
        fallbackReason = null;

        // Sorting by StackOrder makes each target's stages run from the lowest adjustment to the
        // highest.
        var adjustments = painterLayers
            .Where(layer => layer.Kind == PainterLayerKind.Adjustment &&
                layer.IsVisible &&
                layer.Target is PainterAdjustmentLayer)
            .Select(layer => new AdjustmentVisualItem((PainterAdjustmentLayer)layer.Target!, PainterLayerController.GetLayerIdentity(layer)))
            .OrderBy(item => item.Adjustment.StackOrder)
            .ToArray();
        // With no visible adjustment, the effects are already cleared, so only the cache needs
        // restoring.
        if (adjustments.Length == 0)
        {
            RestoreCompositeCache();
            return true;
        }
        if (!CanRenderAdjustmentShaderInHardware())
        {
            fallbackReason = nameof(CanRenderAdjustmentShaderInHardware);
            ClearEffects();
            return false;
        }

        // Captured targets are deduplicated by element, and their z-indexes are compared with
        // adjustment StackOrder values.
        var targets = CaptureTargets(
            imageCanvas,
            drawingLayersCanvas,
            softBrushLayer,
            ink,
            annotationCanvas,
            hasSoftBrushPixels,
            painterWidth,
            painterHeight);
        // These are the distinct content z-indexes in ascending order, which ResolveClippedTargetZ
        // scans from the top down.
        var contentZIndexes = targets
            .Select(target => target.ZIndex)
            .Distinct()
            .OrderBy(zIndex => zIndex)
            .ToArray();

        foreach (var target in targets)
        {
            var stages = BuildStages(target, adjustments, contentZIndexes, createAdjustmentMaskBrush);
            // The check runs before anything is assigned to this target, but effects set on
            // earlier targets are removed again by ClearEffects.
            if (stages.Count > MaximumShaderStages)
            {
                fallbackReason = $"stages={stages.Count} targetZ={target.ZIndex} max={MaximumShaderStages}";
                ClearEffects();
                return false;
            }

            // A target with no covering non-neutral adjustment gets no effect and is not tracked.
            if (stages.Count == 0)
            {
                continue;
            }

            var effect = CreateEffect(stages);
            target.Element.Effect = effect;
            _effectTargets.Add(target.Element);
            _appliedEffects.Add(new AppliedEffect(
                target.Element,
                effect,
                target.CanvasViewbox,
                [.. stages.Select(stage => stage.Identity)]));
        }

        // Neutral adjustments are excluded because they never become stages. A layer turning
        // neutral or non-neutral therefore changes this set and forces a full rebuild.
        _appliedNonNeutralAdjustmentIdentities.UnionWith(adjustments
            .Where(item => !item.Adjustment.IsNeutral)
            .Select(item => item.Identity));
        // The composite cache is kept only while at least one element carries an effect.
        if (_effectTargets.Count > 0)
        {
            EnsureCompositeCache(compositeCacheTarget, compositeRenderAtScale);
        }
        else
        {
            RestoreCompositeCache();
        }
        WriteTargetDiagnostics(adjustments, targets);
        return true;
    }

    /// <summary>
    /// Pushes new adjustment values into the existing effects without rebuilding them. It returns
    /// false, leaving later effects untouched, when nothing is applied, the non-neutral set
    /// changed, an element's effect was replaced, or a stage identity is no longer visible.
    /// </summary>
    public bool TryRefreshParameters(
        ObservableCollection<PainterLayerItem> painterLayers,
        FrameworkElement compositeCacheTarget,
        double compositeRenderAtScale)
    {
        if (_appliedEffects.Count == 0 || _effectTargets.Count == 0)
        {
            return false;
        }

        var adjustments = painterLayers
            .Where(layer => layer.Kind == PainterLayerKind.Adjustment &&
                layer.IsVisible &&
                layer.Target is PainterAdjustmentLayer)
            .Select(layer => new AdjustmentVisualItem((PainterAdjustmentLayer)layer.Target!, PainterLayerController.GetLayerIdentity(layer)))
            .ToArray();
        var currentNonNeutralIdentities = adjustments
            .Where(item => !item.Adjustment.IsNeutral)
            .Select(item => item.Identity)
            .ToHashSet(StringComparer.Ordinal);
        // Set equality ignores order, so reordering adjustments alone does not fail here. It does
        // fail for any adjustment added, removed, hidden, or switched between neutral and
        // non-neutral.
        if (!_appliedNonNeutralAdjustmentIdentities.SetEquals(currentNonNeutralIdentities))
        {
            return false;
        }

        // A lookup table is used because each applied effect may hold a different subset of the
        // adjustments.
        var dataByIdentity = adjustments.ToDictionary(
            item => item.Identity,
            item => item.Adjustment.CaptureRenderData(),
            StringComparer.Ordinal);
        foreach (var applied in _appliedEffects)
        {
            // Another effect was assigned to the element after TryApply, so the recorded effect no
            // longer renders.
            if (!ReferenceEquals(applied.Target.Effect, applied.Effect))
            {
                return false;
            }

            // Data follows the recorded stage order, so index n feeds the same stage whose mask is
            // in slot n+1.
            var data = new PainterAdjustmentRenderData[applied.StageIdentities.Count];
            for (var index = 0; index < applied.StageIdentities.Count; index++)
            {
                if (!dataByIdentity.TryGetValue(applied.StageIdentities[index], out data[index]))
                {
                    return false;
                }
            }

            UpdateEffectParameters(applied.Effect, data);
        }

        // The render scale may have changed since the last call. This also reinstalls the cache if
        // its CacheMode is no longer a BitmapCache.
        EnsureCompositeCache(compositeCacheTarget, compositeRenderAtScale);
        return true;
    }

    /// <summary>
    /// Replaces the mask of every stage that belongs to the given adjustment identity, on every
    /// target, and returns whether any stage matched.
    /// </summary>
    public bool TryRefreshMask(string identity, Func<string, Rect?, Brush?> createAdjustmentMaskBrush)
    {
        var changed = false;
        foreach (var applied in _appliedEffects)
        {
            for (var index = 0; index < applied.StageIdentities.Count; index++)
            {
                if (!string.Equals(applied.StageIdentities[index], identity, StringComparison.Ordinal))
                {
                    continue;
                }

                var effect = applied.Effect;
                var stageIndex = index;
                // Each target asks for a mask with its own viewbox. A null brush falls back to the
                // opaque white mask, so the adjustment covers the whole target.
                var mask = createAdjustmentMaskBrush(identity, applied.CanvasViewbox) ?? WhiteMaskBrush;
                SetEffectMask(effect, stageIndex, mask);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Rebuilds every stage mask of one element's effects using the supplied viewbox. Unlike
    /// TryRefreshMask, a null brush leaves that stage's existing mask in place.
    /// </summary>
    public bool TryRefreshTargetMasks(
        FrameworkElement target,
        Rect canvasViewbox,
        Func<string, Rect?, Brush?> createAdjustmentMaskBrush)
    {
        var changed = false;
        foreach (var applied in _appliedEffects)
        {
            if (!ReferenceEquals(applied.Target, target))
            {
                continue;
            }

            for (var index = 0; index < applied.StageIdentities.Count; index++)
            {
                var identity = applied.StageIdentities[index];
                var mask = createAdjustmentMaskBrush(identity, canvasViewbox);
                if (mask is null)
                {
                    continue;
                }

                SetEffectMask(applied.Effect, index, mask);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Puts the original CacheMode back on the composite target for the duration of a content move.
    /// It returns false when no cache is installed or it is already suspended.
    /// </summary>
    public bool SuspendCompositeCacheForContentMove()
    {
        if (_compositeCacheTarget is null || _compositeCacheSuspended)
        {
            return false;
        }

        _compositeCacheTarget.CacheMode = _originalCompositeCacheMode;
        _compositeCacheSuspended = true;
        return true;
    }

    public void ResumeCompositeCacheAfterContentMove()
    {
        if (_compositeCacheTarget is null || !_compositeCacheSuspended)
        {
            return;
        }

        // A new BitmapCache is created rather than reusing the old one, and it uses the last
        // recorded scale, which TryUpdateCompositeRenderScale may have changed during the suspend.
        _compositeCacheTarget.CacheMode = CreateCompositeBitmapCache(_compositeCacheRenderAtScale);
        _compositeCacheSuspended = false;
    }

    /// <summary>
    /// It returns true when the scale was stored and, unless suspended, applied. It returns false
    /// when there is no cache target or its CacheMode is no longer a BitmapCache.
    /// </summary>
    public bool TryUpdateCompositeRenderScale(double renderAtScale)
    {
        if (_compositeCacheTarget is null)
        {
            return false;
        }

        // The scale is kept in 0.01 to 1. For example, 2.5 becomes 1 and 0 becomes 0.01.
        renderAtScale = Math.Clamp(renderAtScale, 0.01, 1d);
        _compositeCacheRenderAtScale = renderAtScale;
        // While suspended, only the stored scale changes, and ResumeCompositeCacheAfterContentMove
        // picks it up.
        if (_compositeCacheSuspended)
        {
            return true;
        }

        if (_compositeCacheTarget.CacheMode is not BitmapCache cache)
        {
            return false;
        }

        // Differences of 0.001 or less are ignored so near-equal values do not reassign the
        // property.
        if (Math.Abs(cache.RenderAtScale - renderAtScale) > 0.001)
        {
            cache.RenderAtScale = renderAtScale;
        }

        return true;
    }

    public void ClearEffects()
    {
        ClearShaderEffects();
        RestoreCompositeCache();
    }

    /// <summary>
    /// Only effects of the controller's own type are removed, so an effect that other code set on a
    /// tracked element is left alone.
    /// </summary>
    private void ClearShaderEffects()
    {
        foreach (var target in _effectTargets)
        {
            if (target.Effect is PainterAdjustmentStackEffect)
            {
                target.Effect = null;
            }
        }

        _effectTargets.Clear();
        _appliedEffects.Clear();
        _appliedNonNeutralAdjustmentIdentities.Clear();
    }

    /// <summary>
    /// If the same target already has a BitmapCache, only its scale is updated. Otherwise any
    /// previous cache target is restored first and this target's current CacheMode is saved before
    /// the BitmapCache replaces it.
    /// </summary>
    private void EnsureCompositeCache(FrameworkElement target, double renderAtScale)
    {
        renderAtScale = Math.Clamp(renderAtScale, 0.01, 1d);
        if (ReferenceEquals(_compositeCacheTarget, target))
        {
            if (target.CacheMode is BitmapCache cache)
            {
                _compositeCacheRenderAtScale = renderAtScale;
                if (Math.Abs(cache.RenderAtScale - renderAtScale) > 0.001)
                {
                    cache.RenderAtScale = renderAtScale;
                }

                return;
            }
        }

        // This covers a different target, and also the same target whose CacheMode was replaced by
        // something that is not a BitmapCache.
        RestoreCompositeCache();
        _compositeCacheTarget = target;
        _originalCompositeCacheMode = target.CacheMode;
        _compositeCacheSuspended = false;
        _compositeCacheRenderAtScale = renderAtScale;
        target.CacheMode = CreateCompositeBitmapCache(renderAtScale);
    }

    /// <summary>
    /// Writes the saved CacheMode back and resets all cache state, including the scale to 1. It
    /// does nothing when no cache is installed.
    /// </summary>
    private void RestoreCompositeCache()
    {
        if (_compositeCacheTarget is null)
        {
            return;
        }

        _compositeCacheTarget.CacheMode = _originalCompositeCacheMode;
        _compositeCacheTarget = null;
        _originalCompositeCacheMode = null;
        _compositeCacheSuspended = false;
        _compositeCacheRenderAtScale = 1d;
    }

    private static BitmapCache CreateCompositeBitmapCache(double renderAtScale)
    {
        return new BitmapCache
        {
            RenderAtScale = renderAtScale,
        };
    }

    /// <summary>
    /// The upper 16 bits of RenderCapability.Tier hold the rendering tier, and tier 2 means full
    /// hardware acceleration. Pixel shader 3.0 support is required as well.
    /// </summary>
    private static bool CanRenderAdjustmentShaderInHardware()
    {
        return RenderCapability.Tier >> 16 >= 2 && RenderCapability.IsPixelShaderVersionSupported(3, 0)
            && IsAdjustmentShaderShipped();
    }

    /// <summary>
    /// Logs the render capability and each captured target only when debug output is on and the
    /// text differs from the last logged signature.
    /// </summary>
    private void WriteTargetDiagnostics(
        IReadOnlyList<AdjustmentVisualItem> adjustments,
        IReadOnlyList<AdjustmentVisualTarget> targets)
    {
        if (!PainterDebug.Enabled)
        {
            return;
        }

        var signature = $"tier={RenderCapability.Tier >> 16} " +
            $"ps30={RenderCapability.IsPixelShaderVersionSupported(3, 0)} " +
            $"adjustments={adjustments.Count} capturedTargets={targets.Count} " +
            string.Join(" | ", targets.Select((target, index) =>
                DescribeElement($"target{index + 1}:{target.Kind}:z{target.ZIndex}", target.Element) +
                " viewbox=" + DescribeRect(target.CanvasViewbox)));
        if (string.Equals(signature, _lastTargetDiagnostics, StringComparison.Ordinal))
        {
            return;
        }

        _lastTargetDiagnostics = signature;
        PainterDebug.Write($"[Painter][AdjustmentVisual][Targets] {signature}");
    }

    /// <summary>
    /// Builds a one-line snapshot of an element's size, descendant bounds, cache, effect,
    /// visibility and opacity for diagnostics.
    /// </summary>
    private static string DescribeElement(string label, FrameworkElement element)
    {
        var descendantBounds = VisualTreeHelper.GetDescendantBounds(element);
        var cache = element.CacheMode is BitmapCache bitmapCache
            ? $"BitmapCache(scale={bitmapCache.RenderAtScale:0.###})"
            : element.CacheMode?.GetType().Name ?? "null";
        var effect = element.Effect?.GetType().Name ?? "null";
        return $"{label}={element.GetType().Name}[name={element.Name ?? string.Empty}," +
            $"actual={element.ActualWidth:0.##}x{element.ActualHeight:0.##}," +
            $"render={element.RenderSize.Width:0.##}x{element.RenderSize.Height:0.##}," +
            $"desired={element.DesiredSize.Width:0.##}x{element.DesiredSize.Height:0.##}," +
            $"bounds={DescribeRect(descendantBounds)}," +
            $"cache={cache},effect={effect}," +
            $"visible={element.Visibility},opacity={element.Opacity:0.###}]";
    }

    private static string DescribeRect(Rect rect)
    {
        return $"{rect.X:0.##},{rect.Y:0.##},{rect.Width:0.##}x{rect.Height:0.##}";
    }

    /// <summary>
    /// Chooses which adjustments act on one target. An adjustment counts only if it sits above the
    /// target, is not neutral, and, when clipped, clips to this target's z-index. Each stage
    /// receives a mask for the target's viewbox.
    /// </summary>
    private static List<AdjustmentStage> BuildStages(
        AdjustmentVisualTarget target,
        IReadOnlyList<AdjustmentVisualItem> adjustments,
        IReadOnlyList<int> contentZIndexes,
        Func<string, Rect?, Brush?> createAdjustmentMaskBrush)
    {
        var stages = new List<AdjustmentStage>();
        foreach (var item in adjustments)
        {
            // An adjustment at or below the target's z-index does not cover it. For example, a
            // target at z 5 ignores StackOrder 3 and 5.
            if (item.Adjustment.StackOrder <= target.ZIndex)
            {
                continue;
            }

            // A clipped adjustment affects only the nearest content directly beneath it, not every
            // target below it.
            if (item.Adjustment.IsClipped &&
                ResolveClippedTargetZ(item.Adjustment.StackOrder, contentZIndexes) != target.ZIndex)
            {
                continue;
            }

            if (item.Adjustment.IsNeutral)
            {
                continue;
            }

            var mask = createAdjustmentMaskBrush(item.Identity, target.CanvasViewbox) ?? WhiteMaskBrush;
            stages.Add(new AdjustmentStage(item.Identity, item.Adjustment.CaptureRenderData(), mask));
        }

        return stages;
    }

    /// <summary>
    /// Returns the highest content z-index that is strictly below the adjustment. For contents [1,
    /// 3, 5] and an adjustment at 4, the result is 3. An adjustment at 1 has nothing below it.
    /// </summary>
    private static int ResolveClippedTargetZ(int adjustmentZIndex, IReadOnlyList<int> contentZIndexes)
    {
        for (var index = contentZIndexes.Count - 1; index >= 0; index--)
        {
            if (contentZIndexes[index] < adjustmentZIndex)
            {
                return contentZIndexes[index];
            }
        }

        // No target has this z-index, so a clipped adjustment with no content beneath it applies
        // nowhere.
        return int.MinValue;
    }

    private static PainterAdjustmentStackEffect CreateEffect(IReadOnlyList<AdjustmentStage> stages)
    {
        var effect = new PainterAdjustmentStackEffect();
        UpdateEffectParameters(effect, stages.Select(stage => stage.Data).ToArray());
        // Slots past the last stage get the white mask, so every mask input is always set.
        effect.Mask1 = stages.Count > 0 ? stages[0].Mask : WhiteMaskBrush;
        effect.Mask2 = stages.Count > 1 ? stages[1].Mask : WhiteMaskBrush;
        effect.Mask3 = stages.Count > 2 ? stages[2].Mask : WhiteMaskBrush;
        effect.Mask4 = stages.Count > 3 ? stages[3].Mask : WhiteMaskBrush;
        return effect;
    }

    /// <summary>
    /// Reads the first four values; a span with fewer than four elements throws.
    /// </summary>
    private static Point4D ToPoint4D(ReadOnlySpan<double> values)
    {
        return new Point4D(values[0], values[1], values[2], values[3]);
    }

    /// <summary>
    /// Index n maps to mask slot n+1, and indexes outside 0 to 3 are ignored.
    /// </summary>
    private static void SetEffectMask(PainterAdjustmentStackEffect effect, int index, Brush mask)
    {
        switch (index)
        {
            case 0:
                effect.Mask1 = mask;
                break;
            case 1:
                effect.Mask2 = mask;
                break;
            case 2:
                effect.Mask3 = mask;
                break;
            case 3:
                effect.Mask4 = mask;
                break;
        }
    }

    private static ImageBrush CreateWhiteMaskBrush()
    {
        // The result is a 1x1 premultiplied BGRA pixel with every channel at 255, which is opaque
        // white. Stretch.Fill spreads it across the whole effect input.
        var source = BitmapSource.Create(
            1,
            1,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32,
            null,
            new byte[] { 255, 255, 255, 255 },
            4);
        // Freezing makes the static brush immutable, so it can be shared across every effect.
        source.Freeze();
        var brush = new ImageBrush(source)
        {
            Stretch = Stretch.Fill,
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Collects every visible, non-transparent content element that can carry an adjustment effect,
    /// with its z-index, a kind label for diagnostics, and its area in canvas coordinates.
    /// </summary>
    private static AdjustmentVisualTarget[] CaptureTargets(
        Canvas imageCanvas,
        Canvas drawingLayersCanvas,
        Image softBrushLayer,
        InkCanvas ink,
        Canvas annotationCanvas,
        bool hasSoftBrushPixels,
        int painterWidth,
        int painterHeight)
    {
        var targets = new List<AdjustmentVisualTarget>();

        foreach (var image in imageCanvas.Children.OfType<ImageItem>())
        {
            if (image.Visibility != Visibility.Visible ||
                image.Source is null ||
                image.Opacity <= 0d)
            {
                continue;
            }

            // An image item may name a different element to receive the effect. Items that return
            // null are skipped.
            if (image.GetAdjustmentEffectTarget() is not { } shaderTarget)
            {
                continue;
            }

            // The viewbox is the item's own rectangle on the canvas, with unset Left/Top read as 0
            // and width/height raised to at least 1.
            targets.Add(new AdjustmentVisualTarget(
                shaderTarget,
                Canvas.GetZIndex(image),
                image.IsDocumentSource ? "document-image" : "image",
                new Rect(
                    GetCanvasCoordinate(image, Canvas.LeftProperty),
                    GetCanvasCoordinate(image, Canvas.TopProperty),
                    Math.Max(1d, image.Width),
                    Math.Max(1d, image.Height))));
        }

        foreach (var image in imageCanvas.Children.OfType<Image>())
        {
            // Plain images count only when tagged as a drawing layer or with a tag type named
            // DrawingLayerRunVisualTag. That tag type is matched by its name string.
            if (image.Tag is not PainterDrawingLayer &&
                image.Tag?.GetType().Name != "DrawingLayerRunVisualTag")
            {
                continue;
            }

            if (image.Visibility != Visibility.Visible || image.Source is null || image.Opacity <= 0d)
            {
                continue;
            }

            targets.Add(CreateFullCanvasTarget(
                image,
                Canvas.GetZIndex(image),
                image.Tag is PainterDrawingLayer ? "drawing-image" : "drawing-run",
                painterWidth,
                painterHeight));
        }

        // The drawing canvas is a target only if at least one child is visible.
        if (drawingLayersCanvas.Visibility == Visibility.Visible &&
            drawingLayersCanvas.Opacity > 0d &&
            drawingLayersCanvas.Children.OfType<UIElement>().Any(child => child.Visibility == Visibility.Visible))
        {
            targets.Add(CreateFullCanvasTarget(
                drawingLayersCanvas,
                Canvas.GetZIndex(drawingLayersCanvas),
                "drawing-canvas",
                painterWidth,
                painterHeight));
        }

        // The soft-brush layer also needs the caller's hasSoftBrushPixels flag, so an empty layer
        // is not given an effect.
        if (softBrushLayer.Visibility == Visibility.Visible &&
            hasSoftBrushPixels &&
            softBrushLayer.Source is not null &&
            softBrushLayer.Opacity > 0d)
        {
            targets.Add(CreateFullCanvasTarget(
                softBrushLayer,
                Canvas.GetZIndex(softBrushLayer),
                "soft-brush",
                painterWidth,
                painterHeight));
        }

        // The ink canvas is a target only when it holds at least one stroke.
        if (ink.Visibility == Visibility.Visible &&
            ink.Strokes.Count > 0 &&
            ink.Opacity > 0d)
        {
            targets.Add(CreateFullCanvasTarget(
                ink,
                Canvas.GetZIndex(ink),
                "ink",
                painterWidth,
                painterHeight));
        }

        if (annotationCanvas.Visibility == Visibility.Visible &&
            annotationCanvas.Opacity > 0d &&
            annotationCanvas.Children.OfType<UIElement>().Any(child => child.Visibility == Visibility.Visible))
        {
            targets.Add(CreateFullCanvasTarget(
                annotationCanvas,
                Canvas.GetZIndex(annotationCanvas),
                "annotation",
                painterWidth,
                painterHeight));
        }

        // If the same element was captured more than once, the first entry is kept, so it receives
        // only one effect.
        return [.. targets.DistinctBy(target => target.Element)];
    }

    /// <summary>
    /// Builds a target whose viewbox spans the whole painter, with each dimension at least 1.
    /// </summary>
    private static AdjustmentVisualTarget CreateFullCanvasTarget(
        FrameworkElement element,
        int zIndex,
        string kind,
        int painterWidth,
        int painterHeight)
    {
        return new AdjustmentVisualTarget(
            element,
            zIndex,
            kind,
            new Rect(0d, 0d, Math.Max(1d, painterWidth), Math.Max(1d, painterHeight)));
    }

    /// <summary>
    /// Canvas.Left and Canvas.Top are NaN when unset, and this treats them as 0.
    /// </summary>
    private static double GetCanvasCoordinate(DependencyObject element, DependencyProperty property)
    {
        var value = (double)element.GetValue(property);
        return double.IsNaN(value) ? 0d : value;
    }

    private sealed record AdjustmentVisualItem(PainterAdjustmentLayer Adjustment, string Identity);
    private sealed record AdjustmentVisualTarget(FrameworkElement Element, int ZIndex, string Kind, Rect CanvasViewbox);
    private sealed record AdjustmentStage(string Identity, PainterAdjustmentRenderData Data, Brush Mask);
    /// <summary>
    /// Records what TryApply built for one element. StageIdentities is in stage order, so index n
    /// matches mask slot n+1 and the data order used by the refresh methods.
    /// </summary>
    private sealed record AppliedEffect(
        FrameworkElement Target,
        PainterAdjustmentStackEffect Effect,
        Rect CanvasViewbox,
        IReadOnlyList<string> StageIdentities);
}
