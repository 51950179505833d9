using System.Web;
using Microsoft.Extensions.Logging;
using NorbeTo.Pipes.Services;
using NorbeTo.Workspaces.Services;

namespace NorbeTo.Services;

/// <summary>
/// Processes <c>ralrovel://open?url=...</c> activations received before or after startup.
/// </summary>
public sealed class RalroVelProtocolActivation
{
    private readonly ILogger<RalroVelProtocolActivation> _logger;
    private Uri? _pendingProjectUrl;
    private IProjectService? _projectService;
    /// <summary>
    /// Captured at attach time; each load uses the token of the window that attached.
    /// </summary>
    private CancellationToken _windowCancellation;
    private bool _isOpeningProject;

    /// <summary>The most recently received valid project URL; used to activate a running window.</summary>
    public Uri? LastReceivedProjectUrl { get; private set; }

    public RalroVelProtocolActivation(ILogger<RalroVelProtocolActivation> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal bool HasPendingProject => _pendingProjectUrl is not null;

    internal Task AttachProjectServiceAsync(IProjectService projectService, CancellationToken cancellationToken)
    {
        _projectService = projectService;
        _windowCancellation = cancellationToken;
        return OpenPendingProjectAsync();
    }

    internal void DetachProjectService(IProjectService projectService)
    {
        if (ReferenceEquals(_projectService, projectService))
        {
            _projectService = null;
        }
    }

    private async Task OpenPendingProjectAsync()
    {
        // Guards against a second loop starting while one is loading; the running loop picks up a
        // newer URL.
        if (_isOpeningProject || _projectService is null || _pendingProjectUrl is null)
        {
            return;
        }

        _isOpeningProject = true;

        try
        {
            // Re-checked each pass so a URL received during a load, or a detach, is honoured
            // before exit.
            while (_projectService is not null
                   && _pendingProjectUrl is not null
                   && !_windowCancellation.IsCancellationRequested)
            {
                var projectUrl = _pendingProjectUrl;
                var projectService = _projectService;
                var cancellationToken = _windowCancellation;
                // Cleared before loading so a URL arriving meanwhile queues a fresh load instead
                // of being lost.
                _pendingProjectUrl = null;

                try
                {
                    // The local copies keep this load on the service and token captured for it,
                    // even if they change meanwhile.
                    await projectService.LoadAsync(projectUrl, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The app is closing; pending work no longer applies.
                }
                catch (Exception exception)
                {
                    // Failures are logged and shown to the user, never thrown, since callers
                    // discard this task.
                    _logger.LogError(exception, "Could not open a project received through the RalroVel protocol.");
                    SnackNotification
                        .Error("The project could not be downloaded or opened. Check the link and try again.", "Could not open project")
                        .Send();
                }
            }
        }
        finally
        {
            _isOpeningProject = false;
        }
    }

    /// <summary>
    /// Handles a protocol argument passed on the initial command line. A second protocol process
    /// hands its value to the running instance and only that primary instance handles it.
    /// </summary>
    /// <returns><c>true</c> when an activation was found.</returns>
    public bool TryHandleStartupArguments(string[] arguments, bool isPrimaryInstance)
    {
        // Only the first protocol argument is used; a null array counts as no activation.
        var activation = arguments?.FirstOrDefault(argument =>
            argument.StartsWith("ralrovel:", StringComparison.OrdinalIgnoreCase));
        if (activation is null)
        {
            return false;
        }

        if (isPrimaryInstance)
        {
            Receive(activation);
        }
        else
        {
            // A secondary instance only forwards the value and still reports it as handled.
            ExternalApiNamedPipeClient.SendProtocolActivation(activation);
        }

        return true;
    }

    /// <summary>Receives a <c>ralrovel://open?url=...</c> activation.</summary>
    /// <remarks>
    /// Validates the value and queues a fetch-before-import only for this project. Other schemes,
    /// hosts, credentials, ports, fragments, and paths are rejected.
    /// </remarks>
    public void Receive(string activation)
    {
        // The URI parser must never see oversized input.
        if (activation.Length > 32768
            || !Uri.TryCreate(activation, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, "ralrovel", StringComparison.OrdinalIgnoreCase)
            || (uri.Host != "open" && uri.Host != "open-project")
            || (uri.AbsolutePath != string.Empty && uri.AbsolutePath != "/")
            || uri.UserInfo.Length != 0
            || uri.Port != -1
            || uri.Fragment.Length != 0)
        {
            _logger.LogWarning("Ignored an invalid RalroVel protocol activation.");
            return;
        }

        var parameters = HttpUtility.ParseQueryString(uri.Query);
        var projectUrlValues = parameters.GetValues("url");
        // An activation without a url parameter is ignored without a warning.
        if (projectUrlValues is null)
        {
            return;
        }

        // Exactly one url is accepted; repeated url parameters are rejected as ambiguous.
        if (projectUrlValues.Length != 1
            || !Uri.TryCreate(projectUrlValues[0], UriKind.Absolute, out var projectUrl)
            || (projectUrl.Scheme != Uri.UriSchemeHttps && projectUrl.Scheme != Uri.UriSchemeHttp)
            || projectUrl.UserInfo.Length != 0)
        {
            _logger.LogWarning("Ignored an invalid project URL in a RalroVel protocol activation.");
            return;
        }

        LastReceivedProjectUrl = projectUrl;
        // Overwrites any URL not yet started, so only the newest pending link is loaded.
        _pendingProjectUrl = projectUrl;

        _logger.LogInformation("Received a project URL via the RalroVel protocol.");
        // Fire-and-forget; does nothing until a project service is attached, which then opens the
        // pending URL.
        _ = OpenPendingProjectAsync();
    }
}
