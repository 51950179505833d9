/*
 * Lists capture windows and validates a given window.
 */
using System.Collections.Generic;
using NorbeTo.Core.Models.ScreenRecorder;

namespace NorbeTo.Core.Services.Abstractions.ScreenRecorder;

public interface ICaptureWindowProvider
{
    IReadOnlyList<CaptureWindow> GetWindows();

    void Validate(CaptureWindow window);
}
