/*
 * Bundles a drawing tool with delegates, so arrow-text code receives sizing, snapshot, commit and
 * layering callbacks as one value.
 */
using System;
using System.Windows;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application;

/// <summary>
/// As a record, two contexts are equal only when the tool and every delegate are equal.
/// </summary>
internal sealed record ArrowTextContext(
    DrawingTool Tool,
    Func<PainterDrawingSizeResolver.Sizes> ResolveSizes,
    Func<ArrowTextSnapshot[]> CaptureSnapshots,
    Action<ArrowTextSnapshot[], ArrowTextSnapshot[], string> CommitReplaced,
    Action<UIElement> BringToFront,
    Func<bool> HasArrowTextLayer,
    Action EnsureArrowTextLayer,
    Action UpdateInstruction,
    Action<ArrowTextItem> BeginTextEntry,
    Action<ArrowTextItem> ApplyTool);
