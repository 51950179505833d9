using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Domain.Workspaces;

namespace NorbeTo.Core.Projects.Cloud;

/// <summary>
/// What the app knows of the cloud copy of the open project: its id and version on the server,
/// the account it belongs to and a save whose outcome is still unknown.
/// </summary>
public sealed class CloudProjectState(string userId, string name, string? folder)
{
    public string UserId { get; } = userId;

    public string Name { get; private set; } = name;

    public string? Folder { get; private set; } = folder;

    /// <summary>
    /// Null until the first save has been accepted by the server.
    /// </summary>
    public Guid? Id { get; set; }

    public string Version { get; set; } = string.Empty;

    public string FileSha256 { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// A project created by this user is its own.
    /// </summary>
    public ProjectRole Role { get; set; } = ProjectRole.Owner;

    /// <summary>
    /// Keeps saves of one project from running at once.
    /// </summary>
    public SemaphoreSlim SaveLock { get; } = new(1, 1);

    public bool CanEdit => Role is ProjectRole.Owner or ProjectRole.Admin or ProjectRole.Edit;

    /// <summary>
    /// Set when the cloud copy can no longer be saved over as it is (deleted or replaced on the
    /// server); such a state is refused as a conflict.
    /// </summary>
    public bool NeedsResolution { get; private set; }

    public CloudSaveSnapshot? PendingSave { get; set; }

    public bool HasPendingSave => PendingSave is not null;

    /// <summary>
    /// Takes the server's answer to a rename made against <paramref name="requestVersion"/>. A
    /// reply to an older version than the one held now is ignored.
    /// </summary>
    public void AcceptRename(string? requestVersion, ProjectResponse result)
    {
        if (requestVersion != Version)
            return;
        Name = result.Name;
        Folder = result.Folder;
        Version = result.Version;
    }

    public void RequireResolution() => NeedsResolution = true;
}
