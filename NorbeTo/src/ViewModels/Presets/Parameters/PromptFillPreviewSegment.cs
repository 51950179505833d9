/*
 * One run of preview text, flagged as parameter and filled.
 */
namespace NorbeTo.ViewModels.Presets.Parameters;

public sealed record PromptFillPreviewSegment(string Text, bool IsParameter, bool HasValue);
