/*
 * Gives one host app and its versions keyed by string.
 */
using System.Collections.Generic;

namespace NorbeTo.Core.Plugins;

public interface IHostAppProvider
{
    HostApp HostApp { get; }

    IReadOnlyDictionary<string, VersionInfo> Versions { get; }
}
