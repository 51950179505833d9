/*
 * Hands a history reset the view's operations for clearing its drawing surface, packed as thirteen
 * delegates in one HistoryResetDrawingSurfaceContext, so the reset can call them without knowing
 * the view.
 */
using NorbeTo.UserControls.Painter.History;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    private sealed partial class PainterViewHistoryWorkflow
    {
        /// <summary>The view's callbacks that clear each kind of drawing-surface state on a history reset.</summary>
        private HistoryResetDrawingSurfaceContext CreateResetDrawingSurfaceContext()
        {
            // Method groups bind their target object now (for example the current
            // _layerController), while the three lambdas read _view's field or Ink only when they
            // are called.
            return new HistoryResetDrawingSurfaceContext(
                _view.CancelInkPreviewDrawing,
                _view.CancelPendingArrowText,
                () => _view._selectedImage = null,
                () => _view.Ink.Strokes.Clear(),
                _view.ClearLayerPixelsWithoutHistory,
                _view._layerController.ResetDrawingLayers,
                _view._maskController.ResetLayerMasks,
                _view.UpdateLayerMaskEditingState,
                _view.ClearImagesWithoutHistory,
                _view.ClearArrowTextsWithoutHistory,
                _view.ResetAdjustmentLayers,
                _view.UpdateInstruction,
                _view.ScheduleLayerPreviewsRefresh);
        }
    }
}
