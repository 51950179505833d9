/*
 * One preview text piece, flagged as parameter and whether filled.
 */
namespace NorbeTo.ViewModels.Presets;

public sealed record PromptFillPreviewSegment(string Text, bool IsParameter, bool HasValue);
