/*
 * Carries a new name and version; Folder may be omitted and defaults to null.
 */
namespace NorbeTo.Core.Projects.Cloud.Contracts;

public sealed record ProjectRenameRequest(
    string Name,
    string Version,
    string? Folder = null);
