/*
 * Three statuses; Pending, value 0, is what an unset field holds.
 */
namespace NorbeTo.Domain.Organizations;

public enum OrganizationInvitationStatus
{
    Pending,
    Accepted,
    Rejected
}
