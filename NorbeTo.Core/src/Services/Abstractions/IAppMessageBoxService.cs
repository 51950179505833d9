/*
 * Shows a message box and returns the chosen button; the interactive form also takes an
 * AppMessageBoxInteractionHandler.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Services.Abstractions;

public interface IAppMessageBoxService
{
    Task<AppMessageBoxResult> ShowAsync(AppMessageBoxOptions options, CancellationToken cancellationToken = default);

    Task<AppMessageBoxResult> ShowInteractiveAsync(
        AppMessageBoxOptions options,
        AppMessageBoxInteractionHandler interactionHandler,
        CancellationToken cancellationToken = default);
}
