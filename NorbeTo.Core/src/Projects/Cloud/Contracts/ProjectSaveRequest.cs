/*
 * Carries raw file bytes and their hash for a save; Id, Version, cover and Folder default to null.
 */
namespace NorbeTo.Core.Projects.Cloud.Contracts;

public sealed record ProjectSaveRequest(
    string Name,
    byte[] File,
    string FileSha256,
    Guid? Id = null,
    string? Version = null,
    Guid? CoverMediaId = null,
    string? Folder = null);
