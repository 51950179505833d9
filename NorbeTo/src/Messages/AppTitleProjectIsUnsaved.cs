/*
 * Two messages carry app title state: a flag for whether the project is unsaved, and a project
 * name with an optional source.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Messages;

public sealed class AppTitleProjectIsUnsaved(bool isUnsaved) : ValueChangedMessage<bool>(isUnsaved);

public sealed class AppTitleProjectName(string projectName, ProjectDefinition.ProjectSource? source = null)
    : ValueChangedMessage<string>(projectName)
{
    /// <summary>
    /// Null when the constructor's source argument is omitted.
    /// </summary>
    public ProjectDefinition.ProjectSource? Source { get; } = source;
}
