/*
 * Maps UpdateChannel to the channel strings passed to Velopack and parses channel names stored as
 * text.
 */
namespace NorbeTo.Core.Services;

/// <summary>
/// Updater distribution channel. Wire format uses the Velopack channel string.
/// </summary>
public static class UpdateChannelExtensions
{
    public static string ToVelopackChannel(this UpdateChannel channel)
    {
        return channel switch
        {
            UpdateChannel.Stable => "win",
            UpdateChannel.Beta => "win-beta",
            _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unknown UpdateChannel")
        };
    }

    /// <summary>
    /// Matches the enum member names exactly and case-sensitively. Null or any other text returns
    /// false and sets channel to Stable, so callers still get a usable default.
    /// </summary>
    public static bool TryParsePersisted(string? persisted, out UpdateChannel channel)
    {
        switch (persisted)
        {
            case nameof(UpdateChannel.Stable):
                channel = UpdateChannel.Stable;
                return true;
            case nameof(UpdateChannel.Beta):
                channel = UpdateChannel.Beta;
                return true;
            default:
                channel = UpdateChannel.Stable;
                return false;
        }
    }
}
