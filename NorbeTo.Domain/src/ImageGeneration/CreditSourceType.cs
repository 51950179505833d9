/*
 * Two-value enum; Personal is 0, the default, and OrganizationMember is 1.
 */
namespace NorbeTo.Domain.ImageGeneration;

public enum CreditSourceType
{
    Personal,
    OrganizationMember
}
