/*
 * Implements the painter's history target interface by forwarding each restore and write call to
 * the view's own private method of the same name, and routes history setup, commits, undo, redo
 * and change notifications to the shared _historyWorkflow. History commands reach the view only
 * through the explicit interface members, while the view's own code calls the private wrappers
 * below. The mask dictionaries come from the current session, so commands and view share one
 * state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Returns the session's dictionary itself, not a copy, so a history command that edits it
    /// changes the live layer masks directly.
    /// </summary>
    Dictionary<string, PainterLayerMask> IPainterHistoryTarget.LayerMasks => _session.LayerMasks;
    /// <summary>
    /// Same as LayerMasks: shape-mask edits made through this property land in the session's
    /// dictionary.
    /// </summary>
    Dictionary<string, PainterShapeMask> IPainterHistoryTarget.ShapeMasks => _session.ShapeMasks;

    /// <summary>
    /// Explicit interface members are reachable only through an IPainterHistoryTarget reference, so
    /// history commands can call them while the view's API stays private.
    /// </summary>
    void IPainterHistoryTarget.RestoreInkStrokes(StrokeCollection strokes)
    {
        RestoreInkStrokes(strokes);
    }

    void IPainterHistoryTarget.RestoreImage(ImageSnapshot snapshot)
    {
        RestoreImage(snapshot);
    }

    void IPainterHistoryTarget.RestoreImages(IReadOnlyList<ImageSnapshot> snapshots)
    {
        RestoreImages(snapshots);
    }

    void IPainterHistoryTarget.RestoreArrowText(ArrowTextSnapshot snapshot)
    {
        RestoreArrowText(snapshot);
    }

    void IPainterHistoryTarget.RestoreArrowTexts(IReadOnlyList<ArrowTextSnapshot> snapshots)
    {
        RestoreArrowTexts(snapshots);
    }

    /// <summary>
    /// Writes the pixel buffer into the given rectangle of the layer; the buffer layout must match
    /// what WriteLayerPixels expects for that rectangle's width and height.
    /// </summary>
    void IPainterHistoryTarget.WriteLayerPixels(Int32Rect rect, byte[] pixels)
    {
        WriteLayerPixels(rect, pixels);
    }

    void IPainterHistoryTarget.RefreshLayerPixelsHasPixels()
    {
        RefreshLayerPixelsHasPixels();
    }

    void IPainterHistoryTarget.ApplyLayerMasks()
    {
        ApplyLayerMasks();
    }

    void IPainterHistoryTarget.InvalidateLayerMaskRenderCache(string maskKey)
    {
        InvalidateLayerMaskRenderCache(maskKey);
    }

    void IPainterHistoryTarget.RestoreLayerPixels(PainterLayerPixels snapshot)
    {
        RestoreLayerPixels(snapshot);
    }

    void IPainterHistoryTarget.RestoreLayerMasks(Dictionary<string, PainterLayerMask> masks)
    {
        RestoreLayerMasks(masks);
    }

    void IPainterHistoryTarget.RestoreShapeMask(string maskKey, PainterShapeMask shapeMask)
    {
        RestoreShapeMask(maskKey, shapeMask);
    }

    void IPainterHistoryTarget.RestoreLayerOrder(LayerOrderSnapshot snapshot)
    {
        RestoreLayerOrder(snapshot);
    }

    private void InitializeHistory()
    {
        _historyWorkflow.Initialize();
    }

    private void CommitHistoryCommand(IPainterHistoryCommand command)
    {
        _historyWorkflow.Commit(command);
    }

    /// <summary>
    /// Passes false, while OnHistoryApplied passes true, so the workflow can tell these two
    /// callbacks apart when it applies a command's side effects.
    /// </summary>
    private void OnHistoryChanged(IPainterHistoryCommand command)
    {
        _historyWorkflow.ApplyCommandSideEffects(command, false);
    }

    private void Undo()
    {
        _historyWorkflow.Undo();
    }

    private void Redo()
    {
        _historyWorkflow.Redo();
    }

    /// <summary>
    /// Always passes true, whatever the undo argument holds.
    /// </summary>
    private void OnHistoryApplied(IPainterHistoryCommand command, bool undo)
    {
        _historyWorkflow.ApplyCommandSideEffects(command, true);
    }
}
