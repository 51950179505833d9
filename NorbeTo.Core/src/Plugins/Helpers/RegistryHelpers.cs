using Microsoft.Win32;
using System.Security;

namespace NorbeTo.Core.Plugins.Helpers;

/// <summary>
/// Registry access by full key paths as they are written in the registry editor, e.g.
/// "HKEY_CURRENT_USER\Software\McNeel".
/// </summary>
public static class RegistryHelpers
{
    private static readonly Dictionary<string, RegistryHive> Hives = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HKEY_CURRENT_USER"] = RegistryHive.CurrentUser,
        ["HKEY_LOCAL_MACHINE"] = RegistryHive.LocalMachine,
        ["HKEY_CLASSES_ROOT"] = RegistryHive.ClassesRoot,
        ["HKEY_USERS"] = RegistryHive.Users,
        ["HKEY_CURRENT_CONFIG"] = RegistryHive.CurrentConfig,
    };

    /// <summary>
    /// Opens the key for writing, creating it and every missing key above it. Returns null when the
    /// hive is unknown or the key cannot be created (access denied); the caller disposes the key.
    /// </summary>
    public static RegistryKey? CreateSubKeys(string fullPathWithHive)
    {
        string[] parts = fullPathWithHive.Split('\\', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !Hives.TryGetValue(parts[0], out RegistryHive hive))
        {
            return null;
        }

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            return baseKey.CreateSubKey(parts[1], writable: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return null;
        }
    }
}
