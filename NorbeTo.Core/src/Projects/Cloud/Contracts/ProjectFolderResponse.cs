/*
 * Carries one folder name with two counts, Count and SharedAccessCount.
 */
namespace NorbeTo.Core.Projects.Cloud.Contracts;

public sealed record ProjectFolderResponse(
    string Folder,
    int Count,
    int SharedAccessCount);
