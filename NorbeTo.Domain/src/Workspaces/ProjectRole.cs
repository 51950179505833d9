/*
 * Five roles; Owner is 0, so an unset role reads as Owner.
 */
namespace NorbeTo.Domain.Workspaces;

public enum ProjectRole
{
    Owner,
    Admin,
    Edit,
    Comment,
    View
}
