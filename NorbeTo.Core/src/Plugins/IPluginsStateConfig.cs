/*
 * Loads and saves plugin state per host app, keyed by version string.
 */
using System.Collections.Generic;

namespace NorbeTo.Core.Plugins;

internal interface IPluginsStateConfig
{
    Dictionary<HostApp, Dictionary<string, PluginStateEntry>> Load();

    void Save(Dictionary<HostApp, Dictionary<string, PluginStateEntry>> pluginsState);
}
