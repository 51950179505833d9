/*
 * Returns the capture displays as a read-only list.
 */
using System.Collections.Generic;
using NorbeTo.Core.Models.ScreenRecorder;

namespace NorbeTo.Core.Services.Abstractions.ScreenRecorder;

public interface ICaptureDisplayProvider
{
    IReadOnlyList<CaptureDisplay> GetDisplays();
}
