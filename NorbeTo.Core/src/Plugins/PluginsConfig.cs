namespace NorbeTo.Core.Plugins;

using System.Text.Json;
using System.Text.Json.Serialization;
using NorbeTo.Core.Services;

/// <summary>Persisted state for one plugin installer.</summary>
internal sealed class PluginStateEntry
{
    /// <summary>Install flag per plugin. <c>true</c> = install.</summary>
    [JsonRequired]
    public bool Install { get; set; }

    /// <summary>Last installed file fingerprint.</summary>
    [JsonRequired]
    public string Fingerprint { get; set; } = string.Empty;
}

/// <summary>Concrete <see cref="IPluginsStateConfig"/> backed by the <c>Plugins</c> configuration entry.</summary>
internal sealed class PluginsStateConfig : IPluginsStateConfig
{
    /// <summary>
    /// The whole per-application state is stored as one JSON value under this configuration key.
    /// </summary>
    private const string ConfigKey = "Plugins";
    /// <summary>
    /// Set only when Load returned migrated legacy data, so the legacy entry is retired only after
    /// the new key has been written.
    /// </summary>
    private bool _completeLegacyMigrationAfterSave;

    /// <inheritdoc />
    public Dictionary<HostApp, Dictionary<string, PluginStateEntry>> Load()
    {
        string? json = ConfigService.Read(ConfigKey);

        // An empty or missing value, a parse failure, a null result or an empty dictionary all
        // fall through to the legacy migration.
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? parsed = JsonSerializer.Deserialize<Dictionary<HostApp, Dictionary<string, PluginStateEntry>>>(json);
                if (parsed != null && parsed.Count > 0)
                    return parsed;
            }
            catch (JsonException)
            {
                // Malformed JSON – fall back to migration path.
            }
        }

        // New key missing or empty – try to migrate the legacy configuration.
        Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? migrated = LegacyPluginsConfigMigration.TryMigrate(json);
        if (migrated != null)
        {
            // Completion is deferred to Save so a failed or skipped save leaves the legacy data in
            // place for the next run.
            _completeLegacyMigrationAfterSave = true;
            return migrated;
        }

        // With nothing to read or migrate the caller starts from an empty state rather than null.
        return new Dictionary<HostApp, Dictionary<string, PluginStateEntry>>();
    }

    /// <inheritdoc />
    public void Save(Dictionary<HostApp, Dictionary<string, PluginStateEntry>> pluginsState)
    {
        string json = JsonSerializer.Serialize(pluginsState);
        ConfigService.Save(ConfigKey, json);

        // Runs after ConfigService.Save returns; if saving throws, the flag stays set and the next
        // Save retries the completion.
        if (_completeLegacyMigrationAfterSave)
        {
            LegacyPluginsConfigMigration.Complete();
            _completeLegacyMigrationAfterSave = false;
        }
    }
}
