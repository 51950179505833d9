/*
 * RunAsync runs an action inside a processing window and returns a bool. The action receives a
 * progress reporter and a cancellation token. The reporter accepts ProcessingProgress and
 * DownloadProgress reports, messages, details, numeric progress and an indeterminate state.
 */
using NorbeTo.Core.Services;

namespace NorbeTo.Services;

public interface IProcessingWindowService
{
    Task<bool> RunAsync(
        ProcessingWindowOptions options,
        Func<IProcessingProgressReporter, CancellationToken, Task> action,
        CancellationToken cancellationToken = default);
}

public interface IProcessingProgressReporter :
    IProgress<ProcessingProgress>,
    IProgress<DownloadProgress>
{
    void Indeterminate();

    void Message(string message);

    void Progress(double value01);

    void Details(string details);
}
