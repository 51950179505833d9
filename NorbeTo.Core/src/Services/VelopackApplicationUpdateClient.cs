using Velopack;
using Velopack.Locators;

namespace NorbeTo.Core.Services;

/// <summary>
/// IApplicationUpdateClient over Velopack. The install is the one VelopackApp.Run found at
/// start; each check builds an update manager for the feed and the channel chosen at that moment,
/// and the download and restart use the manager of the last check.
/// </summary>
internal sealed class VelopackApplicationUpdateClient : IApplicationUpdateClient
{
    private readonly string? _feedAddress;
    private readonly Func<UpdateChannel> _channel;
    private UpdateManager? _lastManager;

    public VelopackApplicationUpdateClient(string? feedAddress, Func<UpdateChannel> channel)
    {
        _feedAddress = feedAddress;
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    // Without VelopackApp.Run (a development run, or a test) there is no install to update.
    public bool IsInstalled => CurrentVersion is not null;

    public SemanticVersion? CurrentVersion =>
        VelopackLocator.IsCurrentSet ? VelopackLocator.Current.CurrentlyInstalledVersion : null;

    public Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        if (string.IsNullOrWhiteSpace(_feedAddress))
            throw new InvalidOperationException($"No update feed is configured ({ApplicationUpdateManager.FeedAddressKey}).");

        var manager = new UpdateManager(_feedAddress, new UpdateOptions
        {
            ExplicitChannel = _channel().ToVelopackChannel()
        });
        _lastManager = manager;
        return manager.CheckForUpdatesAsync();
    }

    public Task DownloadUpdatesAsync(UpdateInfo updates, CancellationToken cancellationToken) =>
        Manager.DownloadUpdatesAsync(updates, null, cancellationToken);

    public void ApplyUpdatesAndRestart(UpdateInfo updates) => Manager.ApplyUpdatesAndRestart(updates);

    private UpdateManager Manager =>
        _lastManager ?? throw new InvalidOperationException("Check for updates before downloading them.");
}
