/*
 * Shows a share dialog for a project id, name and optional owner, returning a bool.
 */
using System;
using System.Threading.Tasks;

namespace NorbeTo.Workspaces.Services;

public interface ICloudProjectShareDialogService
{
    Task<bool> ShowAsync(Guid projectId, string projectName, string? ownerUserId);
}
