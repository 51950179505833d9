/*
 * A user's organization standing: none, member, or admin.
 */
namespace NorbeTo.ViewModels.Organizations;

public enum OrganizationUserState
{
    NoOrganization,
    Member,
    Admin
}
