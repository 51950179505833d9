/*
 * Recorder settings: an output directory that defaults to an AppPaths temp folder, and a minimum
 * capture dimension that defaults to 256 and rejects anything below 2.
 */
using NorbeTo.Core;
namespace NorbeTo.Core.Models.ScreenRecorder;

public sealed class ScreenRecorderOptions
{
    private int _minimumDimension = 256;

    public string OutputDirectory { get; init; } = AppPaths.TempPathProcessedVideosCaptured;

    public int MinimumDimension
    {
        get => _minimumDimension;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 2);
            _minimumDimension = value;
        }
    }
}
