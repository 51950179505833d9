using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using NorbeTo.Core.Projects.Cloud;
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Core.Utils;
using NorbeTo.Domain.Workspaces;

using System.Net;

using CloudProjectException = NorbeTo.Core.Projects.Cloud.ProjectApiException;

namespace NorbeTo.ViewModels.Projects;

/// <summary>
/// View model for managing sharing settings of a cloud project.
/// </summary>
public partial class CloudProjectShareViewModel : ObservableObject
{
    private readonly IProjectCloudStorageService cloudProjects;
    private readonly LinksService links;
    private readonly Guid projectId;
    private readonly string ownerUserId;
    private ProjectRole _role = ProjectRole.View;

    /// <summary>
    /// Initializes a new instance of the <see cref="CloudProjectShareViewModel"/> class.
    /// </summary>
    /// <param name="cloudProjects">Service used to communicate with the cloud project API.</param>
    /// <param name="links">Service used to generate share links.</param>
    /// <param name="projectId">Identifier of the project being shared.</param>
    /// <param name="ownerUserId">Identifier of the project owner.</param>
    public CloudProjectShareViewModel(IProjectCloudStorageService cloudProjects, LinksService links, Guid projectId, string ownerUserId)
    {
        this.cloudProjects = cloudProjects;
        this.links = links;
        this.projectId = projectId;
        this.ownerUserId = ownerUserId;
        AccessOptions =
        [
            ProjectSharedAccess.Allowed,
            ProjectSharedAccess.Disallowed
        ];
    }

    /// <summary>
    /// Gets the available project sharing access options.
    /// </summary>
    public IReadOnlyList<ProjectSharedAccess> AccessOptions { get; }

    [ObservableProperty]
    private string? shareUrl;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool hasAccess;

    /// <summary>
    /// Gets a value indicating whether the project has been removed.
    /// </summary>
    public bool IsUnavailable { get; private set; }

    [ObservableProperty]
    private ProjectSharedAccess selectedAccess = ProjectSharedAccess.Disallowed;

    /// <summary>
    /// Gets a value indicating whether access can currently be changed.
    /// </summary>
    public bool CanChangeAccess => !IsBusy && !IsUnavailable;

    /// <summary>
    /// Gets a value indicating whether the share URL can be copied.
    /// </summary>
    public bool CanCopy => !IsBusy && HasAccess && !string.IsNullOrEmpty(ShareUrl);

    /// <summary>
    /// CanChangeAccess and CanCopy are computed, so their change notifications have to be raised by
    /// hand.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanChangeAccess));
        OnPropertyChanged(nameof(CanCopy));
        ChangeAccessCommand.NotifyCanExecuteChanged();
    }

    partial void OnShareUrlChanged(string? value)
    {
        OnPropertyChanged(nameof(CanCopy));
    }

    partial void OnIsBusyChanged(bool value)
    {
        RefreshCommands();
    }

    partial void OnHasAccessChanged(bool value)
    {
        RefreshCommands();
    }

    partial void OnSelectedAccessChanged(ProjectSharedAccess value)
    {
        // A user pick starts the command from here. The guard skips changes made by RunAsync
        // itself, which happen while busy, and skips them once the project is unavailable.
        if (CanChangeAccess)
            ChangeAccessCommand.Execute(value == ProjectSharedAccess.Allowed);
    }

    [RelayCommand(CanExecute = nameof(CanChangeAccess))]
    private async Task ChangeAccess(bool enable)
    {
        await ChangeAccessAsync(enable);
    }

    /// <summary>
    /// Loads the current sharing settings for the project.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public Task LoadAsync() => RunAsync(async () =>
    {
        ApplyAccess(await cloudProjects.CreateTokenAccessAsync(projectId));
    });

    private Task ChangeAccessAsync(bool enable) => RunAsync(async () =>
    {
        if (enable)
        {
            var access = await cloudProjects.GrantTokenAccessAsync(projectId, role: _role);
            ApplyAccess(access);
        }
        else
        {
            await cloudProjects.RevokeTokenAccessAsync(projectId);
            // Checked again after the await, because the account may have switched during the
            // call. The OperationCanceledException is caught by RunAsync and its message shown as
            // Error.
            EnsureCurrentUser();
            HasAccess = false;
        }
    });

    private void ApplyAccess(TokenAccessResponse access)
    {
        EnsureCurrentUser();
        ShareUrl = links.GetProjectShareUrl(access.Token);
        HasAccess = access.IsAllowed;
        // The role from the server is kept so that re-enabling sharing grants the same role.
        // Before the first load it is Viewer.
        _role = access.Role;
    }

    private void EnsureCurrentUser()
    {
        if (cloudProjects.CurrentUserId != ownerUserId)
            throw new OperationCanceledException("The signed-in account changed.");
    }

    private async Task RunAsync(Func<Task> operation)
    {
        // Setting IsBusy raises RefreshCommands, which disables both the access change and copying
        // for the whole operation.
        IsBusy = true;
        Error = null;

        try
        {
            EnsureCurrentUser();
            await operation();
        }
        catch (Exception error)
        {
            // Only a not-found API error marks the project unavailable. That flag is never
            // cleared, so access stays locked for the life of this instance.
            if (error is CloudProjectException { StatusCode: HttpStatusCode.NotFound })
            {
                IsUnavailable = true;
                ShareUrl = null;
                HasAccess = false;
            }

            // Checks the flag, not the error, so after a removal every later failure still shows
            // the unavailable message.
            Error = IsUnavailable ? "This project is no longer available." : error.Message;
        }
        finally
        {
            // Runs while IsBusy is still true, so the OnSelectedAccessChanged hook sees
            // CanChangeAccess false and does not start the command again. Syncing the selector
            // back to HasAccess here also reverts a failed toggle in the view.
            SelectedAccess = HasAccess ? ProjectSharedAccess.Allowed : ProjectSharedAccess.Disallowed;
            IsBusy = false;
        }
    }
}
