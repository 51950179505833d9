using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// Lists the displays attached to the desktop through DXGI, in pixels of the virtual desktop,
/// with the adapter and output indices and monitor handle the capture methods take.
/// </summary>
public sealed class CaptureDisplayProvider : ICaptureDisplayProvider
{
    public IReadOnlyList<CaptureDisplay> GetDisplays() =>
        CaptureInterop.GetOutputs()
            .Select(output =>
            {
                var bounds = output.Description.DesktopCoordinates;
                return new CaptureDisplay(
                    output.Adapter,
                    output.Output,
                    output.Description.DeviceName,
                    bounds.Left,
                    bounds.Top,
                    bounds.Right - bounds.Left,
                    bounds.Bottom - bounds.Top)
                {
                    MonitorHandle = output.Description.Monitor
                };
            })
            .ToList();
}
