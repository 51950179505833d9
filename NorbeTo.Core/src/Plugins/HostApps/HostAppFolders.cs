using System.Text.RegularExpressions;

namespace NorbeTo.Core.Plugins.HostApps;

/// <summary>
/// The well-known folders the host app providers search: where the hosts are installed and where
/// they keep per-user data. Tests point them at a temporary layout.
/// </summary>
internal sealed record HostAppFolders(string ProgramFiles, string AppData, string LocalAppData)
{
    public static HostAppFolders Default => new(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// Finds the installations directly under <paramref name="parent"/> whose folder name matches
    /// <paramref name="folderPattern"/> (ignoring case) and that hold the host's
    /// <paramref name="executable"/> (a path relative to the folder). Returns each one's version,
    /// the pattern's first group, with its folder.
    /// </summary>
    public static IEnumerable<(string Version, string Folder)> FindInstallations(
        string parent,
        string folderPattern,
        params string[] executable)
    {
        // An unknown special folder is empty; searching it would search the working directory.
        if (!Path.IsPathRooted(parent) || !Directory.Exists(parent))
        {
            yield break;
        }

        var pattern = new Regex("^" + folderPattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (string folder in Directory.EnumerateDirectories(parent).Order(StringComparer.Ordinal))
        {
            Match match = pattern.Match(Path.GetFileName(folder));
            if (match.Success && executable.Any(exe => File.Exists(Path.Combine(folder, exe))))
            {
                yield return (match.Groups[1].Value, folder);
            }
        }
    }
}
