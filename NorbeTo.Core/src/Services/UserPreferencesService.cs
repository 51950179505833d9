using NorbeTo.Core.Services.Abstractions;

namespace NorbeTo.Core.Services;

/// <summary>
/// Keeps the user's settings in user.config through ConfigService, one key a setting; a setting
/// never saved reads as false (UpdateChannel: Stable).
/// </summary>
public sealed class UserPreferencesService : IUserPreferencesService
{
    private const string SaveFilesOnComputerKey = "SaveFilesOnComputer";
    private const string PrivateModeKey = "PrivateMode";
    private const string DontShowStartupProjectWindowKey = "DontShowStartupProjectWindow";
    private const string UpdateChannelKey = "UpdateChannel";

    public bool SaveFilesOnComputer
    {
        get => ReadBool(SaveFilesOnComputerKey);
        set => ConfigService.Save(SaveFilesOnComputerKey, value.ToString());
    }

    public bool PrivateMode
    {
        get => ReadBool(PrivateModeKey);
        set => ConfigService.Save(PrivateModeKey, value.ToString());
    }

    public bool DontShowStartupProjectWindow
    {
        get => ReadBool(DontShowStartupProjectWindowKey);
        set => ConfigService.Save(DontShowStartupProjectWindowKey, value.ToString());
    }

    public UpdateChannel UpdateChannel
    {
        // An unknown stored value reads as Stable.
        get
        {
            UpdateChannelExtensions.TryParsePersisted(ConfigService.Read(UpdateChannelKey), out var channel);
            return channel;
        }
        set => ConfigService.Save(UpdateChannelKey, value.ToString());
    }

    private static bool ReadBool(string key) => bool.TryParse(ConfigService.Read(key), out var value) && value;
}
