/*
 * Bundles as Actions the steps for clearing and resetting the drawing surface, from cancelling
 * previews to clearing layers, images and arrow texts.
 */
namespace NorbeTo.UserControls.Painter.History;

internal sealed record HistoryResetDrawingSurfaceContext(
	Action CancelInkPreviewDrawing,
	Action CancelPendingArrowText,
	Action ClearSelectedImage,
	Action ClearInkStrokes,
	Action ClearLayerPixelsWithoutHistory,
	Action ResetDrawingLayers,
	Action ResetLayerMasks,
	Action UpdateLayerMaskEditingState,
	Action ClearImages,
	Action ClearArrowTexts,
	Action ResetAdjustmentLayers,
	Action UpdateInstruction,
	Action ScheduleLayerPreviewsRefresh
);
