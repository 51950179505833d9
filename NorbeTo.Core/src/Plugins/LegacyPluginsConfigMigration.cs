/*
 * Converts older plugin-state configurations into the current map from host application to version
 * to PluginStateEntry. TryMigrate tries three shapes on the given config string and takes the
 * first non-null result: IsInstalled/Fingerprint entries, then ShouldBeInstalled/InstalledHash
 * entries, then a plain version-to-hash map. If the string is empty or matches none of them, it
 * reads a separate legacy key through ConfigService and parses that as a flat status list. Each
 * attempt returns null rather than throwing on malformed JSON. Complete removes the legacy key, so
 * it belongs after the migrated state has been stored.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NorbeTo.Core.Services;

namespace NorbeTo.Core.Plugins;

[Obsolete("One-time plugin config migration. Remove after production configs have been migrated.")]
internal static class LegacyPluginsConfigMigration
{
    private const string LegacyConfigKey = "PluginsSnapshot";

    public static Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? TryMigrate(string pluginsConfig)
    {
        // A null or empty config skips the three in-place formats and goes straight to the legacy
        // key.
        if (!string.IsNullOrEmpty(pluginsConfig))
        {
            // A config already in the current shape has neither gating property, and its object
            // values fail the string-map parse, so all three attempts give null and control falls
            // through to the legacy key.
            Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? migrated =
                TryMigratePreviousPluginsConfig(pluginsConfig) ??
                TryMigrateLegacyPluginsState(pluginsConfig) ??
                TryMigrateLegacyHashState(pluginsConfig);

            if (migrated is not null)
            {
                return migrated;
            }
        }

        // A null or empty value under the legacy key yields null, so TryMigrate returns null when
        // nothing needs migrating.
        return TryMigrateLegacyConfig(ConfigService.Read(LegacyConfigKey));
    }

    public static void Complete()
    {
        ConfigService.Remove(LegacyConfigKey);
    }

    private static Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? TryMigratePreviousPluginsConfig(string pluginsConfig)
    {
        // Without this gate, other object-shaped entries would also deserialize here, because
        // unknown JSON properties are ignored, and every IsInstalled would silently default to
        // false.
        if (!HasEntryProperty(pluginsConfig, nameof(PreviousPluginConfigEntry.IsInstalled)))
        {
            return null;
        }

        try
        {
            Dictionary<HostApp, Dictionary<string, PreviousPluginConfigEntry>>? old =
                JsonSerializer.Deserialize<Dictionary<HostApp, Dictionary<string, PreviousPluginConfigEntry>>>(pluginsConfig);
            // An empty root object gives null, so TryMigrate moves on to the next format instead
            // of accepting an empty map.
            if (old is null || old.Count == 0)
            {
                return null;
            }

            Dictionary<HostApp, Dictionary<string, PluginStateEntry>> migrated = new();
            foreach ((HostApp hostApp, Dictionary<string, PreviousPluginConfigEntry> versions) in old)
            {
                Dictionary<string, PluginStateEntry> migratedVersions = new();
                // The inner map is registered before it is filled, so a host with no versions
                // still appears, with an empty map.
                migrated[hostApp] = migratedVersions;

                foreach ((string version, PreviousPluginConfigEntry entry) in versions)
                {
                    migratedVersions[version] = new PluginStateEntry
                    {
                        Install = entry.IsInstalled,
                        Fingerprint = entry.Fingerprint,
                    };
                }
            }

            return migrated;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? TryMigrateLegacyPluginsState(string pluginsConfig)
    {
        // Same gate as above, keyed on ShouldBeInstalled; InstalledHash becomes the new
        // fingerprint.
        if (!HasEntryProperty(pluginsConfig, nameof(LegacyPluginStateEntry.ShouldBeInstalled)))
        {
            return null;
        }

        try
        {
            Dictionary<HostApp, Dictionary<string, LegacyPluginStateEntry>>? old =
                JsonSerializer.Deserialize<Dictionary<HostApp, Dictionary<string, LegacyPluginStateEntry>>>(pluginsConfig);
            if (old is null || old.Count == 0)
            {
                return null;
            }

            Dictionary<HostApp, Dictionary<string, PluginStateEntry>> migrated = new();
            foreach ((HostApp hostApp, Dictionary<string, LegacyPluginStateEntry> versions) in old)
            {
                Dictionary<string, PluginStateEntry> migratedVersions = new();
                migrated[hostApp] = migratedVersions;

                foreach ((string version, LegacyPluginStateEntry entry) in versions)
                {
                    migratedVersions[version] = new PluginStateEntry
                    {
                        Install = entry.ShouldBeInstalled,
                        Fingerprint = entry.InstalledHash,
                    };
                }
            }

            return migrated;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? TryMigrateLegacyHashState(string pluginsConfig)
    {
        try
        {
            // This attempt is ungated and succeeds only when every plugin value is a JSON string
            // or null; any object or number throws JsonException and gives null. Example:
            // {"Revit":{"2024":"AB12"}} yields Revit 2024 with Install true and fingerprint AB12.
            Dictionary<HostApp, Dictionary<string, string>>? old =
                JsonSerializer.Deserialize<Dictionary<HostApp, Dictionary<string, string>>>(pluginsConfig);
            if (old is null || old.Count == 0)
            {
                return null;
            }

            Dictionary<HostApp, Dictionary<string, PluginStateEntry>> migrated = new();
            foreach ((HostApp hostApp, Dictionary<string, string> versions) in old)
            {
                Dictionary<string, PluginStateEntry> migratedVersions = new();
                migrated[hostApp] = migratedVersions;

                foreach ((string version, string installedHash) in versions)
                {
                    // Versions with a null or empty hash are dropped rather than recorded as not
                    // installed, so a host can end up with an empty map.
                    if (string.IsNullOrEmpty(installedHash))
                    {
                        continue;
                    }

                    migratedVersions[version] = new PluginStateEntry
                    {
                        Install = true,
                        Fingerprint = installedHash,
                    };
                }
            }

            return migrated;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<HostApp, Dictionary<string, PluginStateEntry>>? TryMigrateLegacyConfig(string? legacyConfig)
    {
        if (string.IsNullOrEmpty(legacyConfig))
        {
            return null;
        }

        try
        {
            // Unlike the nested maps above, this format is a flat list in which each item carries
            // its own HostApp and Version.
            List<LegacyPluginStatus>? legacyPlugins = JsonSerializer.Deserialize<List<LegacyPluginStatus>>(legacyConfig);
            if (legacyPlugins is null || legacyPlugins.Count == 0)
            {
                return null;
            }

            Dictionary<HostApp, Dictionary<string, PluginStateEntry>> migrated = new();
            foreach (LegacyPluginStatus plugin in legacyPlugins)
            {
                // Items are grouped by host, and each host's version map is created the first time
                // that host is seen.
                if (!migrated.TryGetValue(plugin.HostApp, out Dictionary<string, PluginStateEntry>? versions))
                {
                    versions = new Dictionary<string, PluginStateEntry>();
                    migrated[plugin.HostApp] = versions;
                }

                // A repeated host and version pair keeps the last item in the list. The format has
                // no fingerprint field, so installed items get the fingerprint "1" and the others
                // get an empty string.
                versions[plugin.Version] = new PluginStateEntry
                {
                    Install = plugin.IsInstalled,
                    Fingerprint = plugin.IsInstalled ? "1" : string.Empty,
                };
            }

            return migrated;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true as soon as any value two levels down, under any host key, is an object
    /// containing the named property; the match is case-sensitive. A non-object root, non-object
    /// host values and unparsable JSON all give false.
    /// </summary>
    private static bool HasEntryProperty(string config, string propertyName)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(config);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (JsonProperty hostApp in document.RootElement.EnumerateObject())
            {
                if (hostApp.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (JsonProperty plugin in hostApp.Value.EnumerateObject())
                {
                    if (plugin.Value.ValueKind == JsonValueKind.Object &&
                        plugin.Value.TryGetProperty(propertyName, out _))
                    {
                        return true;
                    }
                }
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// The property names on these three shapes are the JSON names matched during deserialization,
    /// so renaming one stops that format from migrating.
    /// </summary>
    private sealed class PreviousPluginConfigEntry
    {
        public bool IsInstalled { get; set; }
        public string Fingerprint { get; set; } = string.Empty;
    }

    private sealed class LegacyPluginStateEntry
    {
        public bool ShouldBeInstalled { get; set; }
        public string InstalledHash { get; set; } = string.Empty;
    }

    private sealed class LegacyPluginStatus
    {
        public HostApp HostApp { get; set; }
        public bool IsInstalled { get; set; }
        public string Version { get; set; } = string.Empty;
    }
}
