/*
 * Exposes the painter's settings and callbacks as dependency properties, and saves the drawing as
 * bitmaps. Each save first pushes the live surface into the active layer. It then renders an
 * ink-only bitmap and a combined bitmap of all visible layers, and ApplySaveRenderResult stores
 * them and clears the unsaved state. A depth counter shared by BeginRenderOperation and
 * EndRenderOperation keeps IsRendering true while any synchronous or asynchronous save is running.
 * The save-to-file and add-as-node commands block re-entry with private flags, requery CanExecute
 * around their work, and show failures in a snackbar.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Extensions;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.Messages;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Like the other wrappers here, it reads and writes straight through GetValue and SetValue, so
    /// values set by bindings or styles never pass through this setter.
    /// </summary>
    public bool IsImageLayerVisible
    {
        get => (bool)GetValue(IsImageLayerVisibleProperty);
        set => SetValue(IsImageLayerVisibleProperty, value);
    }

    public bool IsSoftBrushLayerVisible
    {
        get => (bool)GetValue(IsSoftBrushLayerVisibleProperty);
        set => SetValue(IsSoftBrushLayerVisibleProperty, value);
    }

    public bool IsDrawingInputSurfaceVisible
    {
        get => (bool)GetValue(IsDrawingInputSurfaceVisibleProperty);
        set => SetValue(IsDrawingInputSurfaceVisibleProperty, value);
    }

    public bool IsAnnotationLayerVisible
    {
        get => (bool)GetValue(IsAnnotationLayerVisibleProperty);
        set => SetValue(IsAnnotationLayerVisibleProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>
    /// Begin and End render operations change this with SetCurrentValue, so a binding on
    /// IsRendering stays in place instead of being replaced by a local value.
    /// </summary>
    public bool IsRendering
    {
        get => (bool)GetValue(IsRenderingProperty);
        set => SetValue(IsRenderingProperty, value);
    }

    public Func<Task<BitmapSource?>>? RenderDrawingAsync
    {
        get => (Func<Task<BitmapSource?>>?)GetValue(RenderDrawingAsyncProperty);
        set => SetValue(RenderDrawingAsyncProperty, value);
    }

    public Func<Task<BitmapSource?>>? RenderSelectedBitmapAsync
    {
        get => (Func<Task<BitmapSource?>>?)GetValue(RenderSelectedBitmapAsyncProperty);
        set => SetValue(RenderSelectedBitmapAsyncProperty, value);
    }

    public Action<Guid?>? PainterOpened
    {
        get => (Action<Guid?>?)GetValue(PainterOpenedProperty);
        set => SetValue(PainterOpenedProperty, value);
    }

    public Action<Guid?>? PainterClosed
    {
        get => (Action<Guid?>?)GetValue(PainterClosedProperty);
        set => SetValue(PainterClosedProperty, value);
    }

    public GenerationInstruction? Instruction
    {
        get => (GenerationInstruction?)GetValue(InstructionProperty);
        set => SetValue(InstructionProperty, value);
    }

    public string Prompt
    {
        get => (string)GetValue(PromptProperty);
        set => SetValue(PromptProperty, value);
    }

    public Uri? SourceUri
    {
        get => (Uri?)GetValue(SourceUriProperty);
        set => SetValue(SourceUriProperty, value);
    }

    public object? DrawingKey
    {
        get => GetValue(DrawingKeyProperty);
        set => SetValue(DrawingKeyProperty, value);
    }

    public double PainterPixelWidth
    {
        get => (double)GetValue(PainterPixelWidthProperty);
        set => SetValue(PainterPixelWidthProperty, value);
    }

    public double PainterPixelHeight
    {
        get => (double)GetValue(PainterPixelHeightProperty);
        set => SetValue(PainterPixelHeightProperty, value);
    }

    public bool CanDeleteSourceImage
    {
        get => (bool)GetValue(CanDeleteSourceImageProperty);
        set => SetValue(CanDeleteSourceImageProperty, value);
    }

    /// <summary>
    /// Layer visibility decides which layers the visible-layer renders include, so the layer item
    /// list is resynced first and the drawing is then marked dirty.
    /// </summary>
    private static void OnLayerVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var painter = (PainterView)d;
        painter.SyncPainterLayerItems();
        painter.MarkDrawingDirty();
    }

    /// <summary>
    /// Only the cursor depends on the editing surface's visibility, so the layers and the dirty
    /// state are left alone.
    /// </summary>
    private static void OnEditingSurfaceVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PainterView)d).RefreshPainterCursor();
    }

    public PainterSaveResult SaveDrawing()
    {
        // Balanced by the finally block, so IsRendering goes back to false even when the save
        // throws.
        BeginRenderOperation();
        try
        {
            return SaveDrawingCore(isAsync: false);
        }
        finally
        {
            EndRenderOperation();
        }
    }

    /// <summary>
    /// Runs through RunRenderOperationAsync, so IsRendering stays true across every await inside
    /// the save, not just until the first one yields.
    /// </summary>
    public Task<PainterSaveResult> SaveDrawingAsync() =>
        RunRenderOperationAsync(SaveDrawingCoreAsync);

    /// <summary>
    /// BeginRenderOperation runs before operation() is invoked, so the finally block also balances
    /// it when operation() throws before returning a task.
    /// </summary>
    private async Task<T> RunRenderOperationAsync<T>(Func<Task<T>> operation)
    {
        BeginRenderOperation();
        try
        {
            // Stays on the UI thread, because the finally block and the callers touch dependency
            // properties.
            return await operation().ConfigureAwait(true);
        }
        finally
        {
            EndRenderOperation();
        }
    }

    /// <summary>
    /// Example: the first save takes the depth from 0 to 1 and sets IsRendering. An overlapping
    /// save goes to 2. The first one ending drops it to 1 and the flag stays true. Only the second
    /// one ending, back to 0, clears it.
    /// </summary>
    private void BeginRenderOperation()
    {
        // This is a nesting depth, so overlapping operations keep IsRendering true until the
        // outermost one ends.
        _renderOperationDepth++;
        if (_renderOperationDepth == 1)
        {
            SetCurrentValue(IsRenderingProperty, true);
        }
    }

    private void EndRenderOperation()
    {
        // Handles an extra End without a matching Begin: the flag is forced off and the depth
        // never goes below zero.
        if (_renderOperationDepth <= 0)
        {
            SetCurrentValue(IsRenderingProperty, false);
            return;
        }

        _renderOperationDepth--;
        if (_renderOperationDepth == 0)
        {
            SetCurrentValue(IsRenderingProperty, false);
        }
    }

    /// <summary>
    /// isAsync goes only to the export renderer. This method always runs synchronously and returns
    /// the renderer's three bitmaps unchanged.
    /// </summary>
    private PainterSaveResult SaveDrawingCore(bool isAsync)
    {
        // Pushes the live surface into the active layer, recording history, before rendering, so
        // the export includes the latest strokes.
        SyncActiveDrawingLayerFromSurface(force: true);
        var result = _exportRenderer.RenderAndLogSaveResult(CreateSaveRenderContext(), isAsync);
        ApplySaveRenderResult(result);
        // Copies the original, ink-only and combined bitmaps into the public result. The
        // HasDrawing flag is not carried over.
        return new PainterSaveResult(result.Original, result.InkOnly, result.Combined);
    }

    /// <summary>
    /// Renders the drawing layers, then the full layer stack, one after the other on the UI thread.
    /// The timing is only used for the debug line at the end.
    /// </summary>
    private async Task<PainterSaveResult> SaveDrawingCoreAsync()
    {
        // With no surface or base image, falls back to the synchronous path, which handles those
        // cases itself.
        if (!HasPainterSurface || BaseImage is null)
        {
            return SaveDrawingCore(isAsync: true);
        }

        // These are raw Stopwatch ticks. TicksToMilliseconds converts the differences when the
        // debug line is written.
        var totalStart = Stopwatch.GetTimestamp();
        SyncActiveDrawingLayerFromSurface(force: true);

        var drawingStart = Stopwatch.GetTimestamp();
        var drawingBitmap = await RenderVisibleDrawingLayersBitmapAsync().ConfigureAwait(true);
        var drawingTicks = Stopwatch.GetTimestamp() - drawingStart;
        // When no drawing layer renders, a transparent bitmap stands in for ink-only. HasDrawing
        // still reports false.
        var inkOnly = drawingBitmap ?? CreateTransparentPainterBitmap();

        var combinedStart = Stopwatch.GetTimestamp();
        // The combined bitmap may be null. It is still stored, because inkOnly is never null on
        // this path.
        var combined = await RenderVisibleLayerStackBitmapAsync().ConfigureAwait(true);
        var combinedTicks = Stopwatch.GetTimestamp() - combinedStart;
        var result = new PainterSaveRenderResult(BaseImage, inkOnly, combined, drawingBitmap is not null);
        ApplySaveRenderResult(result);

        PainterDebug.Write(
            $"[Painter][Save] Done async totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} " +
            $"drawingMs={TicksToMilliseconds(drawingTicks):0.###} " +
            $"combinedMs={TicksToMilliseconds(combinedTicks):0.###} " +
            $"image={PainterBitmapWidth}x{PainterBitmapHeight} " +
            $"hasDrawing={result.HasDrawing} strokes={Ink.Strokes.Count} " +
            $"images={ImageCanvas.Children.Count} annotations={AnnotationCanvas.Children.Count}");
        return new PainterSaveResult(result.Original, result.InkOnly, result.Combined);
    }

    /// <summary>
    /// The counts are lambdas and the renders are method groups, so the renderer reads and runs
    /// them when it calls them, not when this context is built.
    /// </summary>
    private SaveRenderContext CreateSaveRenderContext() =>
        new(HasPainterSurface,
            BaseImage,
            PainterBitmapWidth,
            PainterBitmapHeight,
            RenderVisibleDrawingLayersBitmap,
            CreateTransparentPainterBitmap,
            RenderVisibleLayerStackBitmap,
            () => Ink.Strokes.Count,
            () => ImageCanvas.Children.Count,
            () => AnnotationCanvas.Children.Count);

    private void ApplySaveRenderResult(PainterSaveRenderResult result)
    {
        // The combined bitmap is only kept when an ink-only result exists. Otherwise both are
        // cleared together.
        if (result.InkOnly is not null)
        {
            SetCurrentValue(InkOnlyBitmapProperty, result.InkOnly);
            SetCurrentValue(CompositedBitmapProperty, result.Combined);
        }
        else
        {
            SetCurrentValue(InkOnlyBitmapProperty, null);
            SetCurrentValue(CompositedBitmapProperty, null);
        }

        // Every save path ends here, so a successful render always clears the unsaved state.
        _session.MarkActiveDrawingSaved();
        SetCurrentValue(HasUnsavedDrawingProperty, false);
        // Runs after the saved flags are updated, and runs for null results as well.
        SaveActiveDrawing();
    }

    /// <summary>
    /// Getting a preview performs a full save, so it also replaces the stored bitmaps and clears
    /// the unsaved state.
    /// </summary>
    private async Task<BitmapSource?> RenderDrawingForPreviewAsync()
    {
        var result = await SaveDrawingAsync().ConfigureAwait(true);
        return result.Combined;
    }

    /// <summary>
    /// The service gets a fresh-render function, a getter for the cached composite, and a predicate
    /// that is true when a re-render is needed (the reverse of the reuse test in
    /// GetRenderedImageForNodeAsync). It also gets a callback that sets the toolbar's saving flag,
    /// which OnSaveDrawingExecuted resets in its finally block.
    /// </summary>
    private Task SaveDrawingToFileAsync() =>
        _fileSaveService.SaveLatestBitmapWithDialogAsync(
            async () =>
            {
                var result = await SaveDrawingAsync().ConfigureAwait(true);
                return result.Combined;
            },
            () => CompositedBitmap,
            () => HasUnsavedDrawing || CompositedBitmap is null,
            () => ImageToolbar.IsSaving = true);

    /// <summary>
    /// The sync and async variants both build a new drawing-layer context for each call, so each
    /// render sees the current layer state.
    /// </summary>
    private BitmapSource? RenderVisibleDrawingLayersBitmap() =>
        _layerController.RenderVisibleDrawingLayersBitmap(PainterLayers, CreateDrawingLayerContext());

    private Task<BitmapSource?> RenderVisibleDrawingLayersBitmapAsync() =>
        _layerController.RenderVisibleDrawingLayersBitmapAsync(
            PainterLayers,
            CreateDrawingLayerContext());

    private void OnCanSaveDrawing(object sender, CanExecuteRoutedEventArgs e)
    {
        // Disabled while a save is running. The flag is also checked inside the handler, because
        // CanExecute may be stale.
        e.CanExecute = HasPainterSurface && !_isSavingDrawing;
        e.Handled = true;
    }

    /// <summary>
    /// async void: exceptions are caught and shown here, because nothing can observe them from the
    /// caller.
    /// </summary>
    private async void OnSaveDrawingExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // A second run that arrives while the first is still awaiting is marked handled and
        // returns, so it starts no second save dialog.
        if (_isSavingDrawing)
        {
            e.Handled = true;
            return;
        }

        _isSavingDrawing = true;
        // Makes CanExecute run again right away, so the save and add-node commands show as
        // disabled while the flag is set.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await SaveDrawingToFileAsync();
        }
        catch (Exception ex)
        {
            // The exception is shown and not rethrown, so the finally block still clears the flags
            // and the toolbar state.
            _snackbarService.Caution("Save drawing", ex.Message);
        }
        finally
        {
            _isSavingDrawing = false;
            ImageToolbar.IsSaving = false;
            // Requery so that the save and add-node commands become enabled again once the flag is
            // cleared.
            CommandManager.InvalidateRequerySuggested();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Also disabled during a save to file, because both commands may render through
    /// SaveDrawingAsync.
    /// </summary>
    private void OnCanAddRenderedImageAsNode(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = HasPainterSurface && !_isSavingDrawing && !_isAddingRenderedImageAsNode;
        e.Handled = true;
    }

    /// <summary>
    /// Follows the same guard pattern as the save command, with its own flag. An early return on a
    /// null image still passes through the finally block that clears it.
    /// </summary>
    private async void OnAddRenderedImageAsNodeExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (_isAddingRenderedImageAsNode)
        {
            e.Handled = true;
            return;
        }

        _isAddingRenderedImageAsNode = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var image = await GetRenderedImageForNodeAsync().ConfigureAwait(true);
            if (image is null)
            {
                return;
            }

            // Frozen before sending, so receivers on other threads can use the bitmap.
            if (image.CanFreeze && !image.IsFrozen)
            {
                image.Freeze();
            }

            // Sends the frozen bitmap through the default weak-reference messenger.
            WeakReferenceMessenger.Default.Send(new PainterRenderedImageAsNodeMessage(image));
        }
        catch (Exception ex)
        {
            _snackbarService.Caution("Add node", ex.Message);
        }
        finally
        {
            _isAddingRenderedImageAsNode = false;
            CommandManager.InvalidateRequerySuggested();
        }

        e.Handled = true;
    }

    private async Task<BitmapSource?> GetRenderedImageForNodeAsync()
    {
        // Reuses the last composite when nothing changed since the last save, avoiding a
        // re-render.
        if (!HasUnsavedDrawing && CompositedBitmap is not null)
        {
            return CompositedBitmap;
        }

        // Otherwise it saves. When the save yields an ink-only bitmap, CompositedBitmap is updated
        // and HasUnsavedDrawing is cleared, so the next call with no edits reuses the composite.
        var result = await SaveDrawingAsync().ConfigureAwait(true);
        return result.Combined;
    }
}
