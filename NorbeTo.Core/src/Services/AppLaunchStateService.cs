using NorbeTo.Core.Services.Abstractions;

namespace NorbeTo.Core.Services;

/// <summary>
/// Remembers in user.config that the app has started on this account of the machine.
/// </summary>
public sealed class AppLaunchStateService : IAppLaunchStateService
{
    private const string HasLaunchedBeforeKey = "HasLaunchedBefore";

    public bool HasLaunchedBefore() =>
        bool.TryParse(ConfigService.Read(HasLaunchedBeforeKey), out var launched) && launched;

    public void MarkLaunched() => ConfigService.Save(HasLaunchedBeforeKey, bool.TrueString);
}
