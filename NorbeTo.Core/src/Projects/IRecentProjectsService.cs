/*
 * Reads the local recent-projects list, upserts or removes entries by file path, and prunes
 * missing files.
 */
using System;
using System.Collections.Generic;

namespace NorbeTo.Core.Projects;

public interface IRecentProjectsService
{
    IReadOnlyList<ProjectModel> GetLocalRecent();

    void UpsertLocalRecent(string filePath, string? coverUrl, DateTime savedAtUtc);

    void RemoveLocalRecent(string filePath);

    void CleanupMissingLocalFiles();
}
