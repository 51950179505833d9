/*
 * Whether shared access to a project is allowed or disallowed.
 */
namespace NorbeTo.ViewModels.Projects;

public enum ProjectSharedAccess
{
    Allowed,
    Disallowed
}
