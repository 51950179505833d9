namespace NorbeTo.UserControls.Painter.Application;

using System;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// 뺏뺌긴뵀꿔숩션뎠품랙션쩌돨뗍혤ViewModel페儉돨듐샌。
/// </summary>
internal sealed record ImageCanvasPointerContext(
    Canvas? ImageCanvas,
    InkCanvas Ink,
    Canvas? AnnotationCanvas,
    DrawingTool Tool,
    bool IsMoveMode,
    Func<MouseButtonEventArgs, bool> TryHandleArrowTextPointerDown,
    Action<ImageItem> SelectImage);
