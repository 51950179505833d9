/*
 * Carries the canvas plus delegates for selecting, adding, pasting and replacing images, marking
 * the drawing dirty and showing errors. Workflow code changes the owner's state only through these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorbeTo.Services.Clipboard;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application;

/// <summary>
/// AddImagesWithoutHistory returns a nullable ImageItem, so callers must handle a null result
/// before selecting it.
/// </summary>
internal sealed record ImageWorkflowContext(
    Canvas ImageCanvas,
    Func<ImageItem?> SelectedImage,
    Action<ImageItem?> SelectImage,
    Action<ImageItem?> SetSourceImage,
    Action SyncImageHitTesting,
    Action MarkDrawingDirty,
    Action<IReadOnlyCollection<ImageSource>, Point> AddImages,
    Func<IReadOnlyCollection<ImageSource>, Point, string, ImageItem?> AddImagesWithoutHistory,
    Action<ImageSnapshot[], ImageSnapshot[], string> CommitImagesReplaced,
    Action<ImageItem?> SelectAddedImageLayer,
    Func<ClipboardImagePasteResult> ReadClipboardImages,
    Action<string, string> ShowError);
