/*
 * Local form of IProjectService: load from a file path, with an optional cover URL, or from a URI,
 * and autosave returning a string.
 */
namespace NorbeTo.Workspaces.Services;

public interface IProjectLocalService : IProjectService
{
    Task LoadFromPath(string filePath, CancellationToken ct, string? coverUrl = null);

    Task LoadFromUri(Uri resourceUri, CancellationToken ct);

    Task<string> Autosave(CancellationToken ct = default);
}
