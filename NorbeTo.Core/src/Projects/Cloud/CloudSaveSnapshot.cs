using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Core.Projects.Cloud;

/// <summary>
/// The exact request of a cloud save together with the project it was made from, kept so that a
/// save whose outcome is unknown can be checked or sent again unchanged.
/// </summary>
public sealed record CloudSaveSnapshot(ProjectSaveRequest Request, ProjectDefinition Project);
