/*
 * Records and reports whether the app has launched before.
 */
namespace NorbeTo.Core.Services.Abstractions;

public interface IAppLaunchStateService
{
    bool HasLaunchedBefore();

    void MarkLaunched();
}
