using System.Configuration;

namespace NorbeTo.Core.Services;

/// <summary>
/// Provides utility methods for reading, saving, and removing application configuration settings.
/// </summary>
internal static class ConfigService
{
    [Obsolete("We use new folder. Remove it after few versions. Now user.config exist in both localizations")]
    private static string GetConfigPath_Old()
    {
        string configFileName = "user.config";
        return Path.Combine(AppPaths.AppDataFolderPath_Old, configFileName);
    }

    private static string GetConfigPath()
    {
        string configFileName = "user.config";
        return Path.Combine(AppPaths.AppDataRuntimePath, configFileName);
    }

    private static void SaveToPath(string configFilePath, string key, string value)
    {
        var configDirectory = Path.GetDirectoryName(configFilePath);
        if (!string.IsNullOrWhiteSpace(configDirectory))
        {
            Directory.CreateDirectory(configDirectory);
        }

        var map = new ExeConfigurationFileMap
        {
            ExeConfigFilename = configFilePath
        };

        var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        // Remove before Add because Add throws when the key already exists; together they act as
        // an upsert.
        config.AppSettings.Settings.Remove(key);
        config.AppSettings.Settings.Add(key, value);
        // Full save mode writes every section back, so the mapped file holds a complete
        // configuration after each call.
        config.Save(ConfigurationSaveMode.Full);
    }

    private static void RemoveFromPath(string configFilePath, string key)
    {
        var map = new ExeConfigurationFileMap
        {
            ExeConfigFilename = configFilePath
        };

        var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        // A missing key returns early so an absent file or key is never rewritten.
        if (config.AppSettings.Settings[key] == null)
        {
            return;
        }

        config.AppSettings.Settings.Remove(key);
        config.Save(ConfigurationSaveMode.Full);
    }

    /// <summary>
    /// Stores one key/value in both old AppData and new runtime AppData config files.
    /// </summary>
    /// <param name="key">Configuration key.</param>
    /// <param name="value">Configuration value.</param>
    [Obsolete("Remove after few versions. Use only SaveToPath(GetConfigPath(). We make it to avoid using the old folder")]
    public static void SaveToBoth(string key, string value)
    {
        // The old path is written first; Read only consults the old file, so it must stay current
        // while reads depend on it.
        SaveToPath(GetConfigPath_Old(), key, value);
        SaveToPath(GetConfigPath(), key, value);

        // Refreshes the application settings cache for the current application domain. This allows any running code to see the changes immediately without restarting the app.
        ConfigurationManager.RefreshSection("appSettings");
    }

    public static void Save(string key, string value)
    {
        // Every save goes to both files; once reads move to the new path this can call
        // SaveToPath(GetConfigPath(), ...) alone.
        SaveToBoth(key, value);
    }

    /// <summary>
    /// Removes a key from both old AppData and new runtime AppData config files.
    /// </summary>
    /// <param name="key">Configuration key to remove.</param>
    public static void Remove(string key)
    {
        // Both files are cleaned so a value removed here cannot reappear through either location.
        RemoveFromPath(GetConfigPath_Old(), key);
        RemoveFromPath(GetConfigPath(), key);

        // Refreshes the application settings cache for the current application domain. This allows any running code to see the changes immediately without restarting the app.
        ConfigurationManager.RefreshSection("appSettings");
    }

    /// <summary>
    /// Reads the value from the old AppData user config file.
    /// The new runtime config path is intentionally not used by this method.
    /// </summary>
    /// <param name="key">Configuration key.</param>
    public static string? Read(string key)
    {
        // Reads come only from the old path, so a value present only in the new file returns null
        // here.
        var configFilePath = GetConfigPath_Old();
        var map = new ExeConfigurationFileMap
        {
            ExeConfigFilename = configFilePath
        };

        var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        var setting = config.AppSettings.Settings[key];
        // A missing key yields null; a key saved as empty text yields an empty string.
        return setting?.Value;
    }
}
