/*
 * Holds the current project, its unsaved flag and name. It picks an IProjectService, with
 * chooseDestination as an option, and returns null when no service results.
 */
using NorbeTo.Core.Workspaces;
using System.Threading.Tasks;

namespace NorbeTo.Workspaces.Services;

public interface IProjectManagerService
{
    ProjectDefinition CurrentProject { get; }

    void MarkUnsaved(bool isUnsaved = true);

    void SetCurrentProject(string projectName);

    void ResetProject();

    Task<bool> UnsavedInfo();

    Task<IProjectService?> SelectServiceAsync(bool chooseDestination = false);

    Task<bool> ConfirmDiscardUnsavedDrawingsAsync();
}
