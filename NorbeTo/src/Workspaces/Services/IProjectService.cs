/*
 * Base save and load contract tied to a ProjectSource. SaveAsync takes a saveAs flag and returns a
 * bool, and LoadAsync reads a project URI.
 */
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Core.Workspaces;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace NorbeTo.Workspaces.Services;

public interface IProjectService
{
    ProjectDefinition.ProjectSource Source { get; }

    Task<bool> SaveAsync(bool saveAs = false, CancellationToken ct = default);

    Task LoadAsync(Uri projectUri, CancellationToken ct);
}
