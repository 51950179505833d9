using NorbeTo.Domain.Organizations;

namespace NorbeTo.Core.Organizations;

public static class OrganizationMemberRoleExtensions
{
    /// <summary>
    /// The badge color of a role; a member without a role gets grey.
    /// </summary>
    public static string GetRoleColor(this OrganizationMemberRole? role) => role switch
    {
        OrganizationMemberRole.Admin => "#8B5CF6",
        OrganizationMemberRole.Member => "#3B82F6",
        _ => "#6B7280"
    };

    public static string GetRoleColor(this OrganizationMemberRole role) => ((OrganizationMemberRole?)role).GetRoleColor();
}
