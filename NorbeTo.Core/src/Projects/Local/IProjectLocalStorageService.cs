/*
 * Saves and loads project definitions as local files, checks that a file exists, loads from a
 * stream, and autosaves, with the autosave returning a string.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Core.Projects.Local;

public interface IProjectLocalStorageService
{
    bool Exists(string filePath);

    Task SaveAsync(string filePath, ProjectDefinition project, CancellationToken ct);

    Task<ProjectDefinition> LoadAsync(string filePath, CancellationToken ct);

    Task<ProjectDefinition> LoadFromStreamAsync(Stream stream, CancellationToken ct);

    Task<string> AutosaveAsync(ProjectDefinition project, CancellationToken ct);
}
