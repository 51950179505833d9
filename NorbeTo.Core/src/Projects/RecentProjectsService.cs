using System.Text.Json;
using NorbeTo.Core.Services;

namespace NorbeTo.Core.Projects;

/// <summary>
/// The local projects last saved, newest first, kept as JSON in user.config. A path is listed once
/// (compared without case, as Windows paths are), and only the newest MaxEntries are kept.
/// </summary>
public sealed class RecentProjectsService : IRecentProjectsService
{
    internal const int MaxEntries = 20;
    private const string ConfigKey = "RecentProjects";
    private readonly object _sync = new();

    private sealed record Entry(string FilePath, string? CoverUrl, DateTime SavedAtUtc);

    public IReadOnlyList<ProjectModel> GetLocalRecent()
    {
        // The kind is forced to UTC before ToLocalTime, so a time read back without a kind is not
        // taken as local.
        return Load().Select(entry => new ProjectModel
        {
            FilePath = entry.FilePath,
            Name = Path.GetFileNameWithoutExtension(entry.FilePath),
            Subname = Path.GetDirectoryName(entry.FilePath),
            CoverUrl = entry.CoverUrl,
            SavedAtLocal = DateTime.SpecifyKind(entry.SavedAtUtc, DateTimeKind.Utc).ToLocalTime()
        }).ToList();
    }

    public void UpsertLocalRecent(string filePath, string? coverUrl, DateTime savedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Stored as a full path, so the same file reached through a relative path stays one entry.
        var fullPath = Path.GetFullPath(filePath);
        lock (_sync)
        {
            var entries = Load();
            // Removed before inserting, so a path is never listed twice.
            entries.RemoveAll(entry => SamePath(entry.FilePath, fullPath));
            entries.Insert(0, new Entry(fullPath, coverUrl, savedAtUtc.ToUniversalTime()));
            // Sorted by save time after the insert, so an upsert with an older time takes its
            // place by date rather than first; then cut to MaxEntries.
            Save(entries.OrderByDescending(entry => entry.SavedAtUtc).Take(MaxEntries).ToList());
        }
    }

    public void RemoveLocalRecent(string filePath)
    {
        lock (_sync)
        {
            var entries = Load();
            // Saves only when something was removed, leaving user.config untouched otherwise.
            if (entries.RemoveAll(entry => SamePath(entry.FilePath, filePath)) > 0)
                Save(entries);
        }
    }

    public void CleanupMissingLocalFiles()
    {
        lock (_sync)
        {
            var entries = Load();
            // File.Exists is also false for a path that cannot be accessed, so such entries are
            // dropped too.
            if (entries.RemoveAll(entry => !File.Exists(entry.FilePath)) > 0)
                Save(entries);
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static List<Entry> Load()
    {
        var json = ConfigService.Read(ConfigKey);
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            // Entries with a blank path are dropped; a stored "null" reads as an empty list.
            return JsonSerializer.Deserialize<List<Entry>>(json)?
                .Where(entry => !string.IsNullOrWhiteSpace(entry.FilePath))
                .ToList() ?? [];
        }
        catch (JsonException)
        {
            // An unreadable list starts over rather than breaking the project pages.
            return [];
        }
    }

    private static void Save(List<Entry> entries) =>
        ConfigService.Save(ConfigKey, JsonSerializer.Serialize(entries));
}
