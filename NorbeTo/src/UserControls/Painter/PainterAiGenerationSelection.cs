/*
 * Carries the chosen layer's identifier, the selected bitmap and its bounds.
 */
namespace NorbeTo.UserControls.Painter;

public sealed record PainterAiGenerationSelection(
    System.Guid LayerId,
    System.Windows.Media.Imaging.BitmapSource SelectedBitmap,
    System.Windows.Rect SelectionBounds);
