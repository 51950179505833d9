/*
 * Routes the painter's undo, redo, commit, snapshot and drawing-switch operations to the shared
 * history service, using a nested workflow class that holds only a reference to the view. Each
 * call into the history service gets the view's own methods and session fields as callbacks,
 * packaged in a context object built fresh for that call. Saving and restoring the active drawing
 * go through the view's session: it decides whether each step may run, and it caches the captured
 * snapshot. Switching drawing source saves the current drawing first, then clears AI generation,
 * session, scene and history in that order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Rendering;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using Colors = System.Windows.Media.Colors;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace NorbeTo.UserControls.Painter
{
    public partial class PainterView : UserControl, IPainterHistoryTarget
    {
        /// <summary>
        /// Groups one layer's identity, pixel data, stroke bitmap and its optional layer and shape
        /// masks into a single immutable value.
        /// </summary>
        private sealed record SelectedBitmapPixelStackLayer(
            string Identity,
            PainterLayerPixels Pixels,
            BitmapSource StrokeBitmap,
            PainterLayerMask? Mask,
            PainterShapeMask? ShapeMask);

        /// <summary>
        /// Pairs the outline shape drawn on screen with the marquee selection state it represents.
        /// </summary>
        private sealed record AiGenerationSelectionVisual(Shape Outline, MarqueSelectionState State);

        private sealed partial class PainterViewHistoryWorkflow
        {
            /// <summary>
            /// All state this workflow reads or changes lives on the view; the nested class reaches
            /// the view's private fields directly and keeps none of its own.
            /// </summary>
            private readonly PainterView _view;

            public PainterViewHistoryWorkflow(PainterView view)
            {
                _view = view;
            }

            public bool CanUndo => _view._historyService.CanUndo;

            public bool CanRedo => _view._historyService.CanRedo;

            /// <summary>
            /// Clears history without capturing anything, so the first undo after this has nothing
            /// to revert.
            /// </summary>
            public void Initialize()
            {
                _view._historyService.Clear();
            }

            public void Commit(IPainterHistoryCommand command)
            {
                // The service calls OnHistoryChanged after recording the command, letting the view
                // react to the new undo state.
                _view._historyService.Commit(command, _view.OnHistoryChanged);
            }

            public void Undo()
            {
                // The view itself is passed as the history target the command is applied to, and
                // OnHistoryApplied is the callback the service is handed.
                _view._historyService.Undo(_view, _view.OnHistoryApplied);
            }

            public void Redo()
            {
                _view._historyService.Redo(_view, _view.OnHistoryApplied);
            }

            public void ApplyCommandSideEffects(IPainterHistoryCommand command, bool updateInstruction)
            {
                // A new side-effect context is built for every call; updateInstruction is
                // forwarded unchanged to the service.
                HistoryService.ApplyCommandSideEffects(command, CreateCommandSideEffectContext(), updateInstruction);
            }

            public void SwitchDrawingSource(string drawingKey)
            {
                // Saving must come first; once the session and scene are reset below, the current
                // drawing's content can no longer be captured.
                SaveActiveDrawing();
                _view.CleanupAiGeneration();
                _view._session.ResetForDrawingSourceSwitch(drawingKey);
                _view.ResetDrawingSceneForSourceSwitch(drawingKey);
                // History is cleared last so undo cannot replay commands recorded against the
                // previous drawing onto the new one.
                _view._historyService.Clear();
            }

            public void RestoreActiveDrawing()
            {
                // The session decides whether a restore is allowed, given whether a painter
                // surface exists; when it refuses, nothing changes, not even history.
                if (!_view._session.CanRestoreActiveDrawing(_view.HasPainterSurface))
                    return;

                if (_view._session.TryGetActiveCachedDrawing(_view.HasPainterSurface, out var cachedDrawing))
                {
                    // A cached snapshot brings back its own saved flag, and HasUnsavedDrawing is
                    // set to its inverse; SetCurrentValue changes the value without replacing any
                    // binding on the property.
                    RestoreSnapshot(cachedDrawing);
                    _view._session.IsActiveDrawingSaved = cachedDrawing.IsSaved;
                    _view.SetCurrentValue(HasUnsavedDrawingProperty, !cachedDrawing.IsSaved);
                }
                else
                {
                    // Without a cached snapshot the drawing counts as saved, so it is not reported
                    // as having unsaved changes.
                    _view._session.IsActiveDrawingSaved = true;
                    _view.SetCurrentValue(HasUnsavedDrawingProperty, false);
                }

                // Clearing after the restore keeps the restore itself out of history and drops
                // commands that belonged to the earlier state.
                _view._historyService.Clear();
                _view._session.IsActiveDrawingRestored = true;
                _view.UpdateDrawingGenerationState();
            }

            public void SaveActiveDrawing()
            {
                // The session gates the save; when it refuses, no snapshot is captured or cached.
                if (!_view._session.BeginSaveActiveDrawing(_view.HasPainterSurface))
                    return;

                // Logs mask and layer counts before capture; the AI summary comes from
                // DescribeAiLayers.
                PainterDebug.Write(
                    $"[Painter][Snapshot][Save][Begin] key={_view._session.ActiveDrawingKey ?? "null"} " +
                    $"layersWithMask={_view._session.LayersWithMask.Count} layerMasks={_view._session.LayerMasks.Count} " +
                    $"activeMasks={_view._session.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} drawingLayers={_view._session.DrawingLayers.Count} " +
                    $"aiLayers={_view._session.DrawingLayers.Count(layer => layer.ContentKind == PainterLayerContentKind.AiGenerated)} ai={DescribeAiLayers(_view)}");
                var snapshot = CaptureSnapshot();
                _view._session.CacheDrawing(snapshot);
                PainterDebug.Write(
                    $"[Painter][Snapshot][Save][End] key={_view._session.ActiveDrawingKey ?? "null"} " +
                    $"snapshotMasks={snapshot.LayerMasks.Count} snapshotActiveMasks={snapshot.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} " +
                    $"snapshotDrawingLayers={snapshot.DrawingLayers.Length} snapshotAi={DescribeSnapshotAiLayers(snapshot)}");
            }

            public void ScheduleActiveDrawingSave()
            {
                if (!_view._session.TryScheduleActiveDrawingSave(_view.HasPainterSurface))
                    return;

                // When the session allows a save to be queued, the capture runs later on the
                // dispatcher at ContextIdle priority rather than inside the current call.
                _view.Dispatcher.BeginInvoke(new Action(SaveActiveDrawing), DispatcherPriority.ContextIdle);
            }

            public PainterSnapshot CaptureSnapshot()
            {
                // The capture context's first callback syncs the active layer from the surface
                // when needed, so the snapshot reflects the latest strokes and pixels.
                var snapshot = HistoryService.CaptureSnapshot(CreateSnapshotCaptureContext());
                PainterDebug.Write(
                    $"[Painter][Snapshot][Capture] key={_view._session.ActiveDrawingKey ?? "null"} " +
                    $"layersWithMask={_view._session.LayersWithMask.Count} layerMasks={_view._session.LayerMasks.Count} " +
                    $"activeMasks={_view._session.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} snapshotMasks={snapshot.LayerMasks.Count} " +
                    $"snapshotActiveMasks={snapshot.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} " +
                    $"ai={DescribeAiLayers(_view)} snapshotAi={DescribeSnapshotAiLayers(snapshot)}");
                return snapshot;
            }

            public void RestoreSnapshot(PainterSnapshot snapshot)
            {
                PainterDebug.Write(
                    $"[Painter][Snapshot][Restore][Begin] key={_view._session.ActiveDrawingKey ?? "null"} sessionLayersWithMask={_view._session.LayersWithMask.Count} " +
                    $"sessionLayerMasks={_view._session.LayerMasks.Count} snapshotMasks={snapshot.LayerMasks.Count} " +
                    $"snapshotActiveMasks={snapshot.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} " +
                    $"snapshotDrawingLayers={snapshot.DrawingLayers.Length} snapshotAi={DescribeSnapshotAiLayers(snapshot)}");
                // Restoration is delegated to the service, which uses the view callbacks in the
                // restore context.
                _view._historyService.RestoreSnapshot(snapshot, CreateSnapshotRestoreContext());
                // Pending AI generation layers are restored after the service finishes, so this
                // step runs against the drawing layers just restored.
                _view.RestorePendingAiGenerationLayers();
                PainterDebug.Write(
                    $"[Painter][Snapshot][Restore][End] key={_view._session.ActiveDrawingKey ?? "null"} sessionLayersWithMask={_view._session.LayersWithMask.Count} " +
                    $"sessionLayerMasks={_view._session.LayerMasks.Count} sessionActiveMasks={_view._session.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} " +
                    $"drawingLayers={_view._session.DrawingLayers.Count} ai={DescribeAiLayers(_view)}");
            }

            public void ResetDrawingSurface()
            {
                _view._historyService.ResetDrawingSurface(CreateResetDrawingSurfaceContext());
            }

            private HistoryCommandSideEffectContext CreateCommandSideEffectContext()
            {
                // Maps each command side effect to a view action: updating the instruction,
                // flagging the active layer's strokes or pixels for sync, marking the drawing
                // dirty, refreshing layer previews and queueing a deferred save.
                return new HistoryCommandSideEffectContext(
                    _view.UpdateInstruction,
                    () => _view._session.ActiveDrawingLayerStrokesNeedSync = true,
                    () => _view._session.ActiveDrawingLayerPixelsNeedSync = true,
                    _view.MarkDrawingDirty,
                    _view.ScheduleLayerPreviewsRefresh,
                    ScheduleActiveDrawingSave);
            }

            private HistorySnapshotCaptureContext CreateSnapshotCaptureContext()
            {
                return new HistorySnapshotCaptureContext(
                    _view.SyncActiveDrawingLayerFromSurfaceIfNeeded,
                    () => _view._session.ActiveDrawingLayer,
                    _view.Ink.Strokes,
                    _view.CaptureLayerPixels,
                    _view._layerController.CaptureDrawingLayerSnapshots,
                    () => _view.ImageCanvas.Children.OfType<ImageItem>().Select(_view.CaptureImageSnapshot).ToArray(),
                    () => _view.AnnotationCanvas.Children.OfType<ArrowTextItem>().Select(_view.CaptureArrowTextSnapshot).ToArray(),
                    _view._adjustmentLayerController.CaptureSnapshots,
                    _view._maskController.CloneLayerMasks,
                    _view._maskController.CloneShapeMasks,
                    () => _view._session.IsActiveDrawingSaved);
            }

            /// <summary>
            /// Builds a comma-separated debug summary of AI-generated drawing layers, returning an
            /// empty string when there are none; a layer with Id 7 and a 512 by 512 partial mask
            /// reads like drawing:7:slot=True mask=512x512/full=False/v=3 pixels=True status=… .
            /// </summary>
            private static string DescribeAiLayers(PainterView view)
            {
                return string.Join(
                    ",",
                    view._session.DrawingLayers
                        .Where(layer => layer.ContentKind == PainterLayerContentKind.AiGenerated)
                        .Select(layer =>
                        {
                            // Layer masks are looked up by the key drawing:{Id}, the same key
                            // checked in LayersWithMask.
                            var maskKey = $"drawing:{layer.Id}";
                            var mask = view._session.LayerMasks.TryGetValue(maskKey, out var currentMask) ? currentMask : null;
                            return $"{maskKey}:slot={view._session.LayersWithMask.Contains(maskKey)} mask={(mask != null ? $"{mask.Width}x{mask.Height}/full={mask.IsFullyVisible}/v={mask.Version}" : "null")} pixels={layer.Pixels != null} status={layer.Status}";
                        }));
            }

            private static string DescribeSnapshotAiLayers(PainterSnapshot snapshot)
            {
                return string.Join(
                    ",",
                    snapshot.DrawingLayers
                        .Where(layer => layer.ContentKind == PainterLayerContentKind.AiGenerated)
                        .Select(layer =>
                        {
                            var maskKey = $"drawing:{layer.Id}";
                            var mask = snapshot.LayerMasks.TryGetValue(maskKey, out var snapshotMask) ? snapshotMask : null;
                            // Unlike the live summary, the slot value comes from the layer's
                            // HasLayerMask, and error reports whether a non-blank generation error
                            // is stored.
                            return $"{maskKey}:slot={layer.HasLayerMask} status={layer.Status} error={!string.IsNullOrWhiteSpace(layer.GenerationError)} mask={(mask != null ? $"{mask.Width}x{mask.Height}/full={mask.IsFullyVisible}/v={mask.Version}" : "null")} pixels={layer.Pixels != null}";
                        }));
            }

            private HistorySnapshotRestoreContext CreateSnapshotRestoreContext()
            {
                // Supplies the callbacks that cancel an in-progress ink preview, drop a pending
                // arrow text and clear the selected image, next to the callbacks that restore each
                // kind of content, the layer states, the instruction and the previews.
                return new HistorySnapshotRestoreContext(
                    _view.CancelInkPreviewDrawing,
                    _view.CancelPendingArrowText,
                    () => _view._selectedImage = null,
                    _view.RestoreInkStrokes,
                    _view.RestoreLayerPixels,
                    _view.RestoreDrawingLayers,
                    _view.RestoreImages,
                    _view.RestoreArrowTexts,
                    _view.RestoreAdjustmentLayers,
                    _view.RestoreLayerMasks,
                    _view.RestoreLayerStates,
                    _view.RestoreShapeMasks,
                    _view.UpdateInstruction,
                    _view.ScheduleLayerPreviewsRefresh);
            }
        }

        private sealed partial record ImageShapeMaskResizePreview(
            ImageItem Image,
            double BeforeLeft,
            double BeforeTop,
            double BeforeWidth,
            double BeforeHeight,
            double Left,
            double Top,
            double Width,
            double Height);
    }
}
