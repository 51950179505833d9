/*
 * Cloud form of IProjectService. It covers sharing, updating from the cloud, and loading by URL,
 * id or shared token. Renaming takes a version and an optional folder, and there is a notice for
 * deleted projects. CurrentUserId may be null.
 */
using NorbeTo.Core.Projects.Cloud.Contracts;
using System;
using System.Threading.Tasks;

namespace NorbeTo.Workspaces.Services;

public interface IProjectCloudService : IProjectService
{
    string? CurrentUserId { get; }

    Task ShareAsync(CancellationToken ct = default);

    Task<bool> UpdateFromCloudAsync(CancellationToken ct = default);

    Task LoadFromUrl(Uri projectUrl, CancellationToken ct);

    Task LoadFromCloud(Guid projectId, CancellationToken ct);

    Task LoadFromSharedCloud(string token, CancellationToken ct);

    Task<ProjectResponse> RenameAsync(Guid projectId, string name, string version, string? ownerUserId, CancellationToken ct, string? folder = null);

    void CloudProjectDeleted(Guid projectId, string? ownerUserId);
}
