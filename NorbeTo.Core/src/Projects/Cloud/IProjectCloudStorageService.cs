/*
 * Cloud project storage. It lists projects a page at a time, optionally by folder or shared-only,
 * and lists folders. It saves, loads by id, share token or URL, renames and deletes projects, and
 * creates, grants or revokes token access. Optional folder and role arguments follow the
 * cancellation token; role defaults to Edit.
 */
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.Workspaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Projects.Cloud;

public interface IProjectCloudStorageService
{
    /// <summary>
    /// Null when no current user id is known.
    /// </summary>
    string? CurrentUserId { get; }
    string ComputeProjectHash(ProjectDefinition project);
    Task<PagedResult<ProjectResponse>> ListAsync(int page, int pageSize, CancellationToken ct, string? folder = null, bool sharedAccessOnly = false);
    Task<IReadOnlyList<ProjectFolderResponse>> ListFoldersAsync(CancellationToken ct);
    Task<ProjectDefinition> SaveAsync(CloudProjectState state, ProjectDefinition project, Guid? coverMediaId, CancellationToken ct);
    Task<CloudProjectLoadResult> LoadAsync(Guid id, CancellationToken ct);
    Task<CloudProjectLoadResult> LoadSharedAsync(string token, CancellationToken ct);
    /// <summary>
    /// Unlike the other loads, returns a nullable ProjectDefinition rather than a
    /// CloudProjectLoadResult.
    /// </summary>
    Task<ProjectDefinition?> LoadFromUrlAsync(Uri projectUrl, CancellationToken ct);
    Task<ProjectResponse> RenameAsync(Guid id, string? name, string? version, CancellationToken ct, string? folder = null);
    Task DeleteAsync(Guid id, CancellationToken ct);
    Task<TokenAccessResponse> CreateTokenAccessAsync(Guid id, CancellationToken ct = default, ProjectRole role = ProjectRole.Edit);
    Task<TokenAccessResponse> GrantTokenAccessAsync(Guid id, CancellationToken ct = default, ProjectRole role = ProjectRole.Edit);
    Task RevokeTokenAccessAsync(Guid id, CancellationToken ct = default);
}
