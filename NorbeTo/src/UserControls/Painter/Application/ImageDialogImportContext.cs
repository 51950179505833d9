/*
 * Groups a target canvas with callbacks to pick images, which may yield null, add them at a point,
 * and report errors.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed record ImageDialogImportContext(
	Canvas ImageCanvas,
	Func<IReadOnlyCollection<ImageSource>?> ShowImageOpenDialog,
	Action<IReadOnlyCollection<ImageSource>, System.Windows.Point> AddImages,
	Action<string, string> ShowError
);
