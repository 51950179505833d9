/*
 * Two roles; Admin is 0, so an unset role reads as Admin.
 */
namespace NorbeTo.Domain.Organizations;

public enum OrganizationMemberRole
{
    Admin,
    Member
}
