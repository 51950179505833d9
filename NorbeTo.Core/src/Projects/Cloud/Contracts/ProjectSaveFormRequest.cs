/*
 * Holds the fields of a project save sent as a multipart form, with only FileSha256 required.
 */
using NorbeTo.Core.ExternalClients.Multipart;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

public sealed class ProjectSaveFormRequest
{
    public string? Name { get; init; }
    public string? Folder { get; init; }

    /// <summary>
    /// The required modifier makes callers set the hash in every object initializer.
    /// </summary>
    public required string FileSha256 { get; init; }

    public Guid? Id { get; init; }
    public string? Version { get; init; }
    public Guid? CoverMediaId { get; init; }

    /// <summary>
    /// The MultipartFile attribute marks File as the form's file part.
    /// </summary>
    [MultipartFile(null)]
    public MultipartFilePart? File { get; init; }
}
