/*
 * Runs the AI-generation side of the painter view. It clips a generated image to a shape mask
 * moved into the image's own coordinates. It marks a generation layer as failed and removes its
 * selection state and pulsing outline, and it names new layers from the prompt. It also reacts
 * when the source, the drawing key, the base image or the surface size changes, handing most of
 * that work to the image and viewport controllers through context objects built from the view's
 * callbacks. The rest is dependency-property wrappers and their change callbacks, which log,
 * schedule or cancel previews, or republish callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NorbeTo.Core.Generation;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.Rendering;
using NorbeTo.Domain.Generation.Enums;
namespace NorbeTo.UserControls.Painter;

public partial class PainterView : IPainterHistoryTarget
{
    /// <summary>
    /// Moves the source mask from document coordinates into image-local ones by subtracting the
    /// image's top-left corner from its bounds and from every point. For example, mask bounds X=150
    /// and image X=100 give a local X of 50. It then renders the alpha and a preview on the thread
    /// pool at the image's rounded size. It returns without changing anything when the mask is null
    /// or rendering yields no alpha.
    /// </summary>
    private async Task ApplyAiGeneratedImageShapeMaskAsync(
        ImageItem image,
        PainterShapeMask sourceShapeMask,
        Rect imageBounds)
    {
        if (sourceShapeMask == null)
        {
            return;
        }

        // Rounding can give zero for sub-pixel sizes, such as a width of 0.4, so the size is
        // clamped to at least one pixel.
        var imageWidth = Math.Max(1, (int)Math.Round(image.Width));
        var imageHeight = Math.Max(1, (int)Math.Round(image.Height));
        var imageLocalBounds = new Rect(
            sourceShapeMask.Bounds.X - imageBounds.X,
            sourceShapeMask.Bounds.Y - imageBounds.Y,
            sourceShapeMask.Bounds.Width,
            sourceShapeMask.Bounds.Height);
        var imageLocalPoints = sourceShapeMask.Points
            .Select(point => new Point(point.X - imageBounds.X, point.Y - imageBounds.Y))
            .ToArray();

        // Feather and Margin are copied so the rendered alpha keeps the source mask's softening
        // and inset. Width and height of the bounds need no shift.
        var imageShapeMask = new PainterShapeMask(imageLocalBounds, imageLocalPoints, sourceShapeMask.IsRectangle)
        {
            Feather = sourceShapeMask.Feather,
            Margin = sourceShapeMask.Margin
        };

        // ConfigureAwait(true) brings the continuation back to the UI thread, which the session
        // dictionary and the image's WPF properties below require.
        var rendered = await Task.Run(() =>
        {
            var alpha = PainterShapeMaskRenderer.RenderAlpha(imageShapeMask, imageWidth, imageHeight);
            if (alpha == null)
            {
                return null;
            }

            var preview = PainterShapeMaskRenderer.CreatePreview(alpha, imageWidth, imageHeight);
            return new { Alpha = alpha, Preview = preview };
        }).ConfigureAwait(true);

        if (rendered == null)
        {
            return;
        }

        // The rendered alpha and preview are attached to the mask before it is stored, so the
        // stored mask is already rendered at the image's pixel size.
        imageShapeMask.MarkRendered(rendered.Alpha, imageWidth, imageHeight, rendered.Preview);
        // Keyed by the image layer identity, so this replaces any earlier shape mask for the same
        // image. The brush below is created for that same identity.
        _session.ShapeMasks[GetImageLayerIdentity(image)] = imageShapeMask;
        // OpacityMask is cleared so that only the shape-mask brush assigned through
        // ImageOpacityMask clips the image.
        image.OpacityMask = null;
        image.ImageOpacityMask = CreateShapeMaskBrush(GetImageLayerIdentity(image));
    }
    /// <summary>
    /// Returns false and changes nothing when no drawing layer has this id. Otherwise it sets the
    /// error text, falling back to "Generation failed" for null or blank input. It stops the
    /// animation, sets Error status and drops the stored selection and shape mask. It then mirrors
    /// these values onto the matching layer-list entry, refreshes previews, marks the drawing dirty
    /// and removes every per-layer selection record, outline and presenter registration before
    /// returning true.
    /// </summary>
    private bool FailAiGenerationLayer(Guid layerId, string error)
    {
        var layer = _session.DrawingLayers.FirstOrDefault(candidate => candidate.LayerId == layerId);
        if (layer is null)
        {
            return false;
        }

        layer.GenerationError = string.IsNullOrWhiteSpace(error) ? "Generation failed" : error;
        layer.Animation = PainterLayerAnimation.None;
        layer.Status = PainterLayerStatus.Error;
        layer.AiGenerationSelection = null;
        layer.AiGenerationShapeMask = null;
        // Each Set* helper writes to the first layer-list entry whose target drawing layer has
        // this id, keeping the panel in step with the session layer.
        SetPainterLayerAnimation(layerId, PainterLayerAnimation.None);
        SetPainterLayerStatus(layerId, PainterLayerStatus.Error);
        SetPainterLayerGenerationError(layerId, layer.GenerationError);
        ScheduleLayerPreviewsRefresh();
        MarkDrawingDirty();
        ClearAiGenerationSelection(layerId);
        _aiGenerationLayerSelections.Remove(layerId);
        _aiGenerationShapeMasks.Remove(layerId);
        RemoveAiGenerationSelectionOutline(layerId);
        _generationPainterPresenter.UnregisterLayer(layerId);
        return true;
    }
    /// <summary>
    /// Acts only when this layer owns the active AI selection. The marquee state is cleared only
    /// while it is still Generating, so a marquee in any other state is kept. The active id is
    /// reset either way.
    /// </summary>
    private void ClearAiGenerationSelection(Guid layerId)
    {
        if (_activeAiGenerationSelectionLayerId != layerId)
        {
            return;
        }

        if (_marqueSelectionState == MarqueSelectionState.Generating)
        {
            ClearActiveMarqueSelectionState();
        }

        _activeAiGenerationSelectionLayerId = null;
    }

    /// <summary>
    /// Hands the currently pulsing marquee shape to the layer instead of creating a new outline.
    /// The shape is retagged with the layer's tag and recorded as its visual in Generating state.
    /// The active-marquee field is then nulled so it no longer refers to the shape. Does nothing
    /// when no pulse shape exists.
    /// </summary>
    private void PromoteActiveMarqueOutlineToAiGeneration(Guid layerId)
    {
        if (_activeMarquePulseShape is null)
        {
            return;
        }

        _activeMarquePulseShape.Tag = GetAiGenerationSelectionTag(layerId);
        _aiGenerationSelectionVisuals[layerId] = new AiGenerationSelectionVisual(
            _activeMarquePulseShape,
            MarqueSelectionState.Generating);
        _marqueSelectionState = MarqueSelectionState.Generating;
        _activeMarquePulseShape = null;
        PainterDebug.Write($"[Painter][Marque][AiGenerationSelection][Promoted] layer={layerId}");
    }
    /// <summary>
    /// Rebuilds a layer's outline from its stored selection. A selection with no points is ignored.
    /// Any existing outline for the layer is removed first, so each layer has at most one outline
    /// on the marquee canvas.
    /// </summary>
    private void RestoreAiGenerationSelectionOutline(Guid layerId, PainterAiGenerationLayerSelection selection)
    {
        if (selection.Points.Length == 0)
        {
            return;
        }

        EnsureMarqueOverlayLayer();
        RemoveAiGenerationSelectionOutline(layerId);

        // A rectangle is sized from the bounds and positioned below. A polygon takes the points as
        // they are, so it needs no Canvas offset.
        Shape outline = selection.IsRectangle
            ? new Rectangle
            {
                Width = selection.Bounds.Width,
                Height = selection.Bounds.Height
            }
            : new Polygon
            {
                Points = new PointCollection(selection.Points)
            };
        outline.Tag = GetAiGenerationSelectionTag(layerId);
        // A faint cyan fill (alpha 13 of 255) marks the area, and hit testing is off so the
        // outline never takes pointer input.
        outline.Fill = new SolidColorBrush(Color.FromArgb(13, 0, 255, 255));
        outline.IsHitTestVisible = false;
        if (selection.IsRectangle)
        {
            Canvas.SetLeft(outline, selection.Bounds.Left);
            Canvas.SetTop(outline, selection.Bounds.Top);
        }

        MarqueCanvas.Children.Add(outline);
        _aiGenerationSelectionVisuals[layerId] = new AiGenerationSelectionVisual(
            outline,
            MarqueSelectionState.Generating);
        // Starting the spin animation is deferred to Loaded priority, after the newly added shape
        // has gone through layout. It uses the view scale current at that moment.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Application.ShapePulseAnimator.Start(
                outline,
                selection.Points,
                selection.IsRectangle,
                EffectiveViewScale,
                Application.ShapePulseMode.Spin);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
        PainterDebug.Write($"[Painter][Marque][AiGenerationSelection][Restored] layer={layerId} bounds={FormatRect(selection.Bounds)} points={selection.Points.Length}");
    }

    /// <summary>
    /// Remove with an out parameter both checks for and takes the visual, so a second call for the
    /// same layer does nothing. The animation is stopped before the shape leaves the canvas.
    /// </summary>
    private void RemoveAiGenerationSelectionOutline(Guid layerId)
    {
        if (!_aiGenerationSelectionVisuals.Remove(layerId, out var visual))
        {
            return;
        }

        Application.ShapePulseAnimator.Stop(visual.Outline);
        MarqueCanvas.Children.Remove(visual.Outline);
        PainterDebug.Write($"[Painter][Marque][AiGenerationSelection][Removed] layer={layerId}");
    }
    /// <summary>
    /// Gives outlines that were promoted and outlines that were restored the same tag format, for
    /// example "ai-generation:" followed by the layer's Guid.
    /// </summary>
    private static string GetAiGenerationSelectionTag(Guid layerId)
    {
        return $"ai-generation:{layerId}";
    }

    /// <summary>
    /// A prompt that is not blank becomes the name after its whitespace is collapsed. Otherwise the
    /// name depends on the instruction: "Arrow with text" for ArrowWithText, and "AI Generation"
    /// for any other value.
    /// </summary>
    private string ResolveAiGenerationLayerName()
    {
        var explicitName = NormalizeLayerName(Prompt);
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            return explicitName;
        }

        return Instruction == GenerationInstruction.ArrowWithText
            ? "Arrow with text"
            : "AI Generation";
    }

    /// <summary>
    /// Null or whitespace-only input gives null. Otherwise the text is split on space, tab, CR and
    /// LF, empty pieces are dropped and the rest are joined with single spaces, so "  red\n car "
    /// becomes "red car".
    /// </summary>
    private static string? NormalizeLayerName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return string.Join(
            " ",
            value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }
    /// <summary>
    /// Updates both the drawing layer and its list entry, then stops at the first match. If no
    /// entry matches, nothing changes.
    /// </summary>
    private void SetPainterLayerAnimation(Guid layerId, PainterLayerAnimation animation)
    {
        foreach (var painterLayer in PainterLayers)
        {
            if (painterLayer.Target is PainterDrawingLayer drawingLayer && drawingLayer.LayerId == layerId)
            {
                drawingLayer.Animation = animation;
                painterLayer.Animation = animation;
                return;
            }
        }
    }
    private void SetPainterLayerStatus(Guid layerId, PainterLayerStatus status)
    {
        foreach (var painterLayer in PainterLayers)
        {
            if (painterLayer.Target is PainterDrawingLayer drawingLayer && drawingLayer.LayerId == layerId)
            {
                drawingLayer.Status = status;
                painterLayer.Status = status;
                return;
            }
        }
    }
    private void SetPainterLayerGenerationError(Guid layerId, string? error)
    {
        foreach (var painterLayer in PainterLayers)
        {
            if (painterLayer.Target is PainterDrawingLayer drawingLayer && drawingLayer.LayerId == layerId)
            {
                drawingLayer.GenerationError = error;
                painterLayer.GenerationError = error;
                return;
            }
        }
    }
    /// <summary>
    /// Clears the marquee before the controller switches sources, passing SwitchDrawingSource and
    /// ApplyActiveState as callbacks it may invoke.
    /// </summary>
    private void OnSourceUriChanged(Uri oldUri, Uri newUri)
    {
        DeselectMarque(true);
        _imageController.HandleSourceUriChanged(
            _session,
            DrawingKey,
            oldUri,
            newUri,
            SwitchDrawingSource,
            ApplyActiveState);
    }
    /// <summary>
    /// Does the same as a source change, but keyed by the new drawing key. It then notifies that
    /// the painter opened, but only while the view is active.
    /// </summary>
    private void OnDrawingKeyChanged()
    {
        DeselectMarque(true);
        _imageController.HandleDrawingKeyChanged(
            _session,
            DrawingKey,
            SourceUri,
            SwitchDrawingSource,
            ApplyActiveState);

        if (IsActive)
        {
            NotifyPainterOpened();
        }
    }
    private void ApplyActiveState()
    {
        _imageController.ApplyActiveState(_session, CreateImageActiveStateContext());
    }
    /// <summary>
    /// Setting a dependency property to the value it already holds raises no change callback, so
    /// the same-image case is handled here. The active drawing is reused when possible. Otherwise
    /// the base-image-changed logic is run directly. A different image is simply assigned through
    /// BaseImage.
    /// </summary>
    private void SetBaseImageFromActiveState(System.Windows.Media.Imaging.BitmapSource image)
    {
        if (ReferenceEquals(BaseImage, image))
        {
            if (image != null && CanReuseActiveDrawingForSameBaseImage())
            {
                ResumeActiveDrawingForSameBaseImage(image);
                return;
            }

            _imageController.ApplyBaseImageChanged(image, CreateImageBaseImageChangedContext());
            return;
        }

        BaseImage = image;
    }
    /// <summary>
    /// Reuse needs all four conditions: the view is active, it has a surface, the active drawing
    /// has been restored and an active drawing key exists.
    /// </summary>
    private bool CanReuseActiveDrawingForSameBaseImage()
    {
        return IsActive
            && HasPainterSurface
            && _session.IsActiveDrawingRestored
            && _session.ActiveDrawingKey != null;
    }
    /// <summary>
    /// Resumes without resizing or reloading the surface. It republishes the original bitmap and
    /// render callback, then restores pending AI layers and updates the instruction and generation
    /// state.
    /// </summary>
    private void ResumeActiveDrawingForSameBaseImage(System.Windows.Media.Imaging.BitmapSource image)
    {
        PainterDebug.Write($"[Painter][StartupPerf][BaseImageSame][ReuseActiveDrawing] key={_session.ActiveDrawingKey ?? "null"} image={FormatBitmap(image)} layers={PainterLayers.Count} drawingLayers={_session.DrawingLayers.Count} masks={_session.LayerMasks.Count} shapeMasks={_session.ShapeMasks.Count}");
        SetCurrentValue(OriginalBitmapProperty, image);
        PublishRenderDrawingCallback();
        RestorePendingAiGenerationLayers();
        UpdateInstruction();
        UpdateDrawingGenerationState();
    }
    /// <summary>
    /// Passes IsActive and SourceUri both as values captured now and as lambdas that read them
    /// later, so the controller can compare the state at creation with the live state.
    /// </summary>
    private ImageActiveStateContext CreateImageActiveStateContext()
    {
        return new ImageActiveStateContext(
            IsActive,
            SourceUri,
            () => IsActive,
            () => SourceUri,
            Dispatcher,
            SaveActiveDrawing,
            SetBaseImageFromActiveState,
            PublishRenderDrawingCallback);
    }
    /// <summary>
    /// Skipped while SetPainterPixelSize holds the suppression flag. Otherwise it applies the
    /// surface size, then updates view scale, resolution text, brush size and layer previews in
    /// that order.
    /// </summary>
    private static void OnPainterSurfaceSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PainterView)d;
        if (view._suppressPainterSurfaceSizeChanged)
        {
            return;
        }

        view.ApplyPainterSurfaceSize();
        view.UpdateViewScale();
        view.UpdateImageResolutionText();
        view.AutoSetBrushSizeForPainter();
        view.RefreshLayerPreviews();
    }
    /// <summary>
    /// Width and height are set under the suppression flag, so neither assignment runs the
    /// surface-size callback with a half-updated size such as a new width and the old height. The
    /// finally block resets the flag even if a setter throws.
    /// </summary>
    private void SetPainterPixelSize(int width, int height)
    {
        var oldWidth = PainterPixelWidth;
        var oldHeight = PainterPixelHeight;
        var totalStart = Stopwatch.GetTimestamp();

        _suppressPainterSurfaceSizeChanged = true;
        try
        {
            PainterPixelWidth = width;
            PainterPixelHeight = height;
        }
        finally
        {
            _suppressPainterSurfaceSizeChanged = false;
        }

        PainterDebug.Write($"[Painter][StartupPerf][SetPixelSize] old={oldWidth}x{oldHeight} new={width}x{height} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} suppressedSurfaceChanged=True");
    }
    /// <summary>
    /// Wraps the viewport controller call with before and after logging of surface and marquee
    /// state, timed with Stopwatch ticks.
    /// </summary>
    private void ApplyPainterSurfaceSize()
    {
        var totalStart = Stopwatch.GetTimestamp();
        PainterDebug.Write($"[Painter][Marque][SurfaceSize][Before] hasSurface={HasPainterSurface} painter={PainterBitmapWidth}x{PainterBitmapHeight} {FormatMarqueVisualState()}");
        _viewportController.ApplyPainterSurfaceSize(CreatePainterSurfaceSizeContext());
        PainterDebug.Write($"[Painter][Marque][SurfaceSize][After] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} hasSurface={HasPainterSurface} painter={PainterBitmapWidth}x{PainterBitmapHeight} {FormatMarqueVisualState()}");
    }
    /// <summary>
    /// Captures the current bitmap size, DPI and canvases as they are at call time, along with the
    /// callback that initializes the layer pixel surface.
    /// </summary>
    private PainterSurfaceSizeContext CreatePainterSurfaceSizeContext()
    {
        return new PainterSurfaceSizeContext(
            HasPainterSurface,
            PainterBitmapWidth,
            PainterBitmapHeight,
            PainterDpiX,
            PainterDpiY,
            Ink,
            SoftBrushLayer,
            ImageCanvas,
            DrawingLayersCanvas,
            AnnotationCanvas,
            SoftBrushPreviewCanvas,
            MarqueCanvas,
            SnapGuideCanvas,
            InitializeLayerPixelsSurface);
    }
    public System.Windows.Media.Imaging.BitmapSource BaseImage
    {
        get => (System.Windows.Media.Imaging.BitmapSource)GetValue(BaseImageProperty);
        set => SetValue(BaseImageProperty, value);
    }
    private void SetDocumentSourceImage(BitmapSource? source)
    {
        _imageController.SetDocumentSourceImage(source, CreateImageDocumentSourceContext());
    }
    /// <summary>
    /// Passes a getter and a setter lambda for _sourceImageItem so the controller can read and
    /// replace the view's source image item.
    /// </summary>
    private ImageDocumentSourceContext CreateImageDocumentSourceContext()
    {
        return new ImageDocumentSourceContext(
            ImageCanvas,
            () => _sourceImageItem,
            image => _sourceImageItem = image,
            CanDeleteSourceImage,
            PainterBitmapWidth,
            PainterBitmapHeight,
            _maskController.RemoveLayerMask,
            SyncImageHitTesting);
    }
    /// <summary>
    /// The DPI lambda writes the backing fields directly. The pixel size goes through
    /// SetPainterPixelSize, so surface-size callbacks stay suppressed there.
    /// </summary>
    private ImageBaseImageChangedContext CreateImageBaseImageChangedContext()
    {
        return new ImageBaseImageChangedContext(
            image => SetCurrentValue(OriginalBitmapProperty, image),
            (dpiX, dpiY) =>
            {
                _painterDpiX = dpiX;
                _painterDpiY = dpiY;
            },
            SetPainterPixelSize,
            ApplyPainterSurfaceSize,
            SetDocumentSourceImage,
            UpdateViewScale,
            UpdateImageResolutionText,
            AutoSetBrushSizeForPainter,
            RestoreActiveDrawing,
            MarkDrawingDirty,
            PublishRenderDrawingCallback,
            RefreshLayerPreviews);
    }
    public System.Windows.Media.Imaging.BitmapSource CompositedBitmap
    {
        get => (System.Windows.Media.Imaging.BitmapSource)GetValue(CompositedBitmapProperty);
        set => SetValue(CompositedBitmapProperty, value);
    }
    public System.Windows.Media.Imaging.BitmapSource OriginalBitmap
    {
        get => (System.Windows.Media.Imaging.BitmapSource)GetValue(OriginalBitmapProperty);
        set => SetValue(OriginalBitmapProperty, value);
    }
    public System.Windows.Media.Imaging.BitmapSource InkOnlyBitmap
    {
        get => (System.Windows.Media.Imaging.BitmapSource)GetValue(InkOnlyBitmapProperty);
        set => SetValue(InkOnlyBitmapProperty, value);
    }
    public bool IsPreviewGenerationEnabled
    {
        get => (bool)GetValue(IsPreviewGenerationEnabledProperty);
        set => SetValue(IsPreviewGenerationEnabledProperty, value);
    }
    public int PreviewMaxPixelSize
    {
        get => (int)GetValue(PreviewMaxPixelSizeProperty);
        set => SetValue(PreviewMaxPixelSizeProperty, value);
    }
    public System.Windows.Media.Imaging.BitmapSource PreviewBitmap
    {
        get => (System.Windows.Media.Imaging.BitmapSource)GetValue(PreviewBitmapProperty);
        set => SetValue(PreviewBitmapProperty, value);
    }
    public System.Windows.Media.Imaging.BitmapSource SelectedBitmap
    {
        get => (System.Windows.Media.Imaging.BitmapSource)GetValue(SelectedBitmapProperty);
        set => SetValue(SelectedBitmapProperty, value);
    }
    public int? SelectedAreaPixelWidth
    {
        get => (int?)GetValue(SelectedAreaPixelWidthProperty);
        set => SetValue(SelectedAreaPixelWidthProperty, value);
    }
    public int? SelectedAreaPixelHeight
    {
        get => (int?)GetValue(SelectedAreaPixelHeightProperty);
        set => SetValue(SelectedAreaPixelHeightProperty, value);
    }
    public Func<Task<PainterAiGenerationSelection>>? AiGenerateSelectionAsync
    {
        get => (Func<Task<PainterAiGenerationSelection>>?)GetValue(AiGenerateSelectionAsyncProperty);
        set => SetValue(AiGenerateSelectionAsyncProperty, value);
    }
    public bool IsSelectedAreaActive
    {
        get => (bool)GetValue(IsSelectedAreaActiveProperty);
        set => SetValue(IsSelectedAreaActiveProperty, value);
    }
    public bool IsMarqueToolActive
    {
        get => (bool)GetValue(IsMarqueToolActiveProperty);
        set => SetValue(IsMarqueToolActiveProperty, value);
    }
    public bool HasUnsavedDrawing
    {
        get => (bool)GetValue(HasUnsavedDrawingProperty);
        set => SetValue(HasUnsavedDrawingProperty, value);
    }
    public bool HasVisibleInkLayerContent
    {
        get => (bool)GetValue(HasVisibleInkLayerContentProperty);
        set => SetValue(HasVisibleInkLayerContentProperty, value);
    }
    public bool HasVisibleAddedImageLayer
    {
        get => (bool)GetValue(HasVisibleAddedImageLayerProperty);
        set => SetValue(HasVisibleAddedImageLayerProperty, value);
    }
    public bool HasVisibleArrowTextContent
    {
        get => (bool)GetValue(HasVisibleArrowTextContentProperty);
        set => SetValue(HasVisibleArrowTextContentProperty, value);
    }
    public bool ShowToolbar
    {
        get => (bool)GetValue(ShowToolbarProperty);
        set => SetValue(ShowToolbarProperty, value);
    }
    public bool ShowDrawingToolbar
    {
        get => (bool)GetValue(ShowDrawingToolbarProperty);
        set => SetValue(ShowDrawingToolbarProperty, value);
    }
    public bool ShowSoftBrushToolbar
    {
        get => (bool)GetValue(ShowSoftBrushToolbarProperty);
        set => SetValue(ShowSoftBrushToolbarProperty, value);
    }
    public bool ShowImageToolbar
    {
        get => (bool)GetValue(ShowImageToolbarProperty);
        set => SetValue(ShowImageToolbarProperty, value);
    }
    public bool ShowSaveToolbar
    {
        get => (bool)GetValue(ShowSaveToolbarProperty);
        set => SetValue(ShowSaveToolbarProperty, value);
    }
    public bool ShowMarqueToolbar
    {
        get => (bool)GetValue(ShowMarqueToolbarProperty);
        set => SetValue(ShowMarqueToolbarProperty, value);
    }
    public bool ShowMoveToolbar
    {
        get => (bool)GetValue(ShowMoveToolbarProperty);
        set => SetValue(ShowMoveToolbarProperty, value);
    }
    /// <summary>
    /// The setter is private, so the layer-mask editing flag is changed only from inside the view.
    /// </summary>
    public bool IsLayerMaskEditing
    {
        get => (bool)GetValue(IsLayerMaskEditingProperty);
        private set => SetValue(IsLayerMaskEditingProperty, value);
    }
    /// <summary>
    /// Like the layer-mask flag, the shape-mask editing flag has a private setter and is changed
    /// only from inside the view.
    /// </summary>
    public bool IsShapeMaskEditing
    {
        get => (bool)GetValue(IsShapeMaskEditingProperty);
        private set => SetValue(IsShapeMaskEditingProperty, value);
    }
    public bool ShowLayersPanel
    {
        get => (bool)GetValue(ShowLayersPanelProperty);
        set => SetValue(ShowLayersPanelProperty, value);
    }
    public DrawingTool Tool
    {
        get => (DrawingTool)GetValue(ToolProperty);
        set => SetValue(ToolProperty, value);
    }
    private static void OnToolAvailabilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PainterView)d).ApplyToolAvailability();
    }
    private static void OnToolPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PainterView)d).OnToolChanged((DrawingTool?)e.OldValue, (DrawingTool?)e.NewValue);
    }
    /// <summary>
    /// Only logs the new bitmap's size and whether the selected area is active. It has no other
    /// side effect.
    /// </summary>
    private static void OnSelectedBitmapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PainterView)d;
        var bitmap = e.NewValue as BitmapSource;
        PainterDebug.Write($"[Painter][Marque][SelectedBitmapChanged] hasBitmap={bitmap != null} size={(bitmap is null ? "null" : $"{bitmap.PixelWidth}x{bitmap.PixelHeight}")} active={view.IsSelectedAreaActive}");
    }
    /// <summary>
    /// While preview generation is enabled, any settings change schedules a render, with the
    /// property name as the reason. When it is disabled, pending work is cancelled but the last
    /// preview is kept.
    /// </summary>
    private static void OnPreviewGenerationSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PainterView)d;
        if (view.IsPreviewGenerationEnabled)
        {
            view.SchedulePreviewRender(e.Property.Name);
        }
        else
        {
            view._previewRenderService.Cancel(clearPreview: false, reason: e.Property.Name);
        }
    }
    /// <summary>
    /// Republishes the render and AI-generate callbacks on every change. The pending selection
    /// layer is resynced only when both canvases exist and no promotion to an AI layer is in
    /// progress, so a change raised during promotion does not resync it.
    /// </summary>
    private static void OnIsSelectedAreaActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PainterView)d;
        view.PublishRenderSelectedBitmapCallback();
        view.PublishAiGenerateSelectionCallback();
        if (view.ImageCanvas is not null
            && view.AnnotationCanvas is not null
            && !view._isPromotingSelectedAreaToAiLayer)
        {
            view.SyncPendingSelectionLayer();
        }

        PainterDebug.Write(
            $"[Painter][Marque][IsSelectedAreaActiveChanged] old={e.OldValue} new={e.NewValue} selectedBitmap={FormatBitmap(view.SelectedBitmap)} {view.FormatMarqueVisualState()}");
    }
}
