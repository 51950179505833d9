/*
 * An undoable painter step. Undo and Redo act on an IPainterHistoryTarget. The flags tell the
 * history what needs refreshing, and EstimatedBytes gives the step's size.
 */
using System.Windows;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History.Commands;

internal interface IPainterHistoryCommand
{
    string Name { get; }

    bool IsEmpty { get; }

    bool AffectsActiveDrawingStrokes { get; }

    bool AffectsActiveDrawingPixels { get; }

    bool RequiresLayerPreviewRefresh { get; }

    bool RequiresLayerListRefresh { get; }

    long EstimatedBytes { get; }

    void Undo(IPainterHistoryTarget painter);

    void Redo(IPainterHistoryTarget painter);
}
