/*
 * Presents one cloud project in a list by copying fields from a ProjectResponse. The Id is fixed
 * at construction, while Update overwrites every other field from a later response without
 * checking its Id.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Domain.Workspaces;

namespace NorbeTo.ViewModels.Projects;

public sealed partial class CloudProjectItemViewModel
    : ObservableObject
{
    [ObservableProperty]
    private string? coverUrl;

    [ObservableProperty]
    private DateTime savedAtLocal;

    [ObservableProperty]
    private bool hasSharedAccess;

    [ObservableProperty]
    private ProjectRole role;

    /// <summary>
    /// Version and Folder have private setters without change notification, so bindings are not
    /// told when Update changes them.
    /// </summary>
    public string Version { get; private set; } = string.Empty;

    [ObservableProperty]
    private string name = string.Empty;

    public CloudProjectItemViewModel(ProjectResponse project)
    {
        ArgumentNullException.ThrowIfNull(project);

        Id = project.Id;

        Update(project);
    }

    public Guid Id { get; }

    public string? Folder { get; private set; }

    public string Subname => "Cloud project";

    public void Update(ProjectResponse project)
    {
        Name = project.Name;
        Version = project.Version;
        Folder = project.Folder;
        Role = project.Role;
        HasSharedAccess = project.HasSharedAccess;
        CoverUrl = project.CoverUrl;
        // UpdatedAt is treated as UTC whatever Kind it carries, then converted to the machine's
        // local time for display.
        SavedAtLocal = DateTime
            .SpecifyKind(
                project.UpdatedAt,
                DateTimeKind.Utc)
            .ToLocalTime();
    }
}
