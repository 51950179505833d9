using NorbeTo.Services;

namespace NorbeTo.UserControls;

/// <summary>
/// Delayed hints shown while a slow 3D capture is running.
/// </summary>
internal static class Model3dBridgeProgressMessages
{
    /// <summary>
    /// Runs until <paramref name="cancellationToken"/> is cancelled.
    /// Message timeline (cumulative): 10s, 20s, 80s.
    /// </summary>
    public static async Task RunAsync(IProcessingProgressReporter progress, CancellationToken cancellationToken)
    {
        // Cancellation at any delay stops the remaining messages; a message already posted stays.
        try
        {
            // Cumulative timeline: 10s, 20s (+10), 80s (+60).
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            // Each message fires only if the capture is still running at that point.
            progress.Message("This model has a lot of detail, so it may take a little longer.");
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            progress.Message("Still working — please give us another moment.");
            // Third hint arrives 80 seconds in: 10 + 10 + 60.
            await Task.Delay(TimeSpan.FromSeconds(60), cancellationToken);
            progress.Message("We know this is taking a while. Please make sure the model isn't extremely large.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal: capture finished or timed out.
        }
    }
}
