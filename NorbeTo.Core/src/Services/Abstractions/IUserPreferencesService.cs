/*
 * Readable and writable user preferences, including which update channel to follow.
 */
namespace NorbeTo.Core.Services.Abstractions;

public interface IUserPreferencesService
{
    bool SaveFilesOnComputer { get; set; }

    bool PrivateMode { get; set; }

    bool DontShowStartupProjectWindow { get; set; }

    UpdateChannel UpdateChannel { get; set; }
}
