using System.Globalization;
using NorbeTo.Core.Services.Abstractions;

namespace NorbeTo.Core.Services;

/// <summary>
/// Keeps the ids of the announcements already shown in user.config, as a comma-separated list.
/// </summary>
public sealed class AnnouncementStateStore : IAnnouncementStateStore
{
    private const string SeenIdsKey = "SeenAnnouncementIds";
    private readonly object _sync = new();

    public IReadOnlyList<int> GetSeenIds()
    {
        var stored = ConfigService.Read(SeenIdsKey);
        if (string.IsNullOrWhiteSpace(stored))
            return [];

        // Entries that are not numbers are skipped.
        return stored
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? (int?)id : null)
            .OfType<int>()
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Reads user.config on every call.
    /// </summary>
    public bool HasSeenId(int id) => GetSeenIds().Contains(id);

    public void MarkIdSeen(int id)
    {
        // The lock covers the read and the save, so two marks in this process do not drop each
        // other's id.
        lock (_sync)
        {
            var ids = GetSeenIds();
            if (ids.Contains(id))
                return;

            // e.g. stored "3,7" and id 9 give "3,7,9". Entries GetSeenIds skipped are not written
            // back.
            ConfigService.Save(SeenIdsKey, string.Join(",", ids.Append(id).Select(seen => seen.ToString(CultureInfo.InvariantCulture))));
        }
    }
}
