namespace NorbeTo.UserControls.Painter.Application;

using System;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>
/// 眉駕샙뺏뺌잼綾ViewModel쬠叼돨씰빱듐샌。
/// </summary>
internal sealed record ImageActiveStateContext(
    bool IsActive,
    Uri? SourceUri,
    Func<bool> IsCurrentActive,
    Func<Uri?> CurrentSourceUri,
    Dispatcher Dispatcher,
    Action SaveActiveDrawing,
    Action<BitmapSource?> SetBaseImage,
    Action PublishRenderDrawingCallback);
