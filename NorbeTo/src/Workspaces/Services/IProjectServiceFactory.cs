/*
 * Returns the IProjectService for a given ProjectSource.
 */
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Workspaces.Services;

public interface IProjectServiceFactory
{
    IProjectService Get(ProjectDefinition.ProjectSource source);
}
