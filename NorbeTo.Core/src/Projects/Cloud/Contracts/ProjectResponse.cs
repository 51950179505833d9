/*
 * Describes one project read from JSON with its URLs, timestamps, hash and folder; Role must be
 * present and is read from the enum member's name as a string.
 */
using System.Text.Json.Serialization;
using NorbeTo.Domain.Workspaces;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

public sealed record ProjectResponse(
    Guid Id,
    string Name,
    string FileUrl,
    string CoverUrl,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string FileSha256,
    string Version,
    [property: JsonRequired, JsonConverter(typeof(JsonStringEnumConverter<ProjectRole>))] ProjectRole Role,
    string Folder,
    bool HasSharedAccess)
{
}
