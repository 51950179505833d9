/*
 * Prepares the data for a cloud project details form: a project name plus a folder picked from
 * existing folders or typed as a new one. The constructor builds a fixed list of folder options
 * and preselects the current folder. The generated observable properties raise change notices for
 * IsNewFolder and CanSubmit whenever their inputs change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.ViewModels.Projects;

public sealed partial class CloudProjectDetailsViewModel
    : ObservableObject
{
    public sealed record FolderOption(
        string? Folder,
        string DisplayName,
        bool IsNew = false);

    public CloudProjectDetailsViewModel(
        string name,
        string? folder,
        IEnumerable<string> folders)
    {
        Name = name;

        // Blank entries are dropped, including the empty string used when folder is null.
        // Duplicates that differ only by case keep their first spelling, so ["b","A","a"] gives
        // ["A","b"].
        var distinctFolders = folders
            .Append(folder ?? "")
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // Index 0 is always the new-folder entry. Index 1 is No folder, whose null Folder also
        // matches a null current folder, and it is the fallback when nothing matches.
        var folderOptions = new FolderOption[]
            {
                new(null, "+ New", IsNew: true),
                new(null, "No folder")
            }
            .Concat(distinctFolders.Select(value => new FolderOption(value, value)))
            .ToList();

        Folders = folderOptions;

        SelectedFolder = folderOptions.FirstOrDefault(option
            => !option.IsNew && string.Equals(
                option.Folder,
                folder,
                StringComparison.OrdinalIgnoreCase)) ?? folderOptions[1];
    }

    public IReadOnlyList<FolderOption> Folders { get; }
    public bool IsNewFolder => SelectedFolder?.IsNew == true;
    public bool CanSubmit => !string.IsNullOrWhiteSpace(Name)
                             && Name.Trim().Length <= 256
                             && SelectedFolder is not null
                             && (!IsNewFolder || (!string.IsNullOrWhiteSpace(NewFolderName)
                                                  && NewFolderName.Trim().Length <= 256));

    /// <summary>
    /// When the typed name matches an existing folder ignoring case, that folder's spelling is
    /// returned, so " a " yields "A".
    /// </summary>
    public string? Folder => IsNewFolder
        ? Folders.FirstOrDefault(option => !option.IsNew && string.Equals(
            option.Folder,
            NewFolderName.Trim(),
            StringComparison.OrdinalIgnoreCase))?.Folder
            ?? NewFolderName.Trim()
        : SelectedFolder.Folder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNewFolder))]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private FolderOption selectedFolder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string newFolderName = string.Empty;
}
