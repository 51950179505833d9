using NorbeTo.Core.SystemInfo;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// Reads and clears the System attribute of the user's local app data folder (3ds Max does not
/// load plug-ins below a folder marked System).
/// </summary>
public sealed class LocalAppDataAttributeService : ILocalAppDataAttributeService
{
    private static string LocalAppDataPath =>
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

    public bool IsSystemAttribute() =>
        File.GetAttributes(LocalAppDataPath).HasFlag(FileAttributes.System);

    public void RemoveSystemAttribute()
    {
        var path = LocalAppDataPath;
        File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.System);
    }
}
