/*
 * Describes a support ticket to submit, with a category, title and description, optional client
 * and OS details, and local files to attach.
 */
using NorbeTo.Core.ExternalClients.Multipart;
using System.Collections.Generic;

namespace NorbeTo.Core.Support.Contracts;

public sealed class ContactTicketRequest
{
    public TicketCategory Category { get; init; }

    public required string Title { get; init; }
    public required string Description { get; init; }

    public string? ClientVersion { get; init; }
    public string? ClientName { get; init; }
    public string? OsInfo { get; init; }


    /// <summary>
    /// Holds paths of local files and is tagged with MultipartFile under the name Files.
    /// </summary>
    [MultipartFile("Files")]
    public IReadOnlyList<string>? FilePaths { get; init; }
}
