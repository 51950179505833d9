/*
 * Represents one organization member row, created from an OrganizationMemberResponse by
 * FromResponse. Identity fields are init-only, while role, last activity and credits are
 * observable so they can change in place and refresh bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Organizations;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Domain.Organizations;


namespace NorbeTo.ViewModels.Organizations;


public partial class OrganizationMember : ObservableObject
{
    public required Guid OrganizationId { get; init; }
    public required string UserId { get; init; }
    public required string UserEmail { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// Uses the email's first character upper-cased invariantly, so "alice@…" gives "A"; an empty
    /// email would throw an index exception.
    /// </summary>
    public string Initials => $"{UserEmail[0].ToString().ToUpperInvariant()}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoleColor))]
    private OrganizationMemberRole? role;

    [ObservableProperty]
    private DateTime? lastActive;

    [ObservableProperty]
    private decimal credits;

    /// <summary>
    /// Computed on every read; the role field's extra notification makes bindings re-read it
    /// whenever Role changes.
    /// </summary>
    public string RoleColor => Role.GetRoleColor();


    public static OrganizationMember FromResponse(OrganizationMemberResponse response)
    {
        return new OrganizationMember()
        {
            OrganizationId = response.OrganizationId,
            UserId = response.UserId,
            UserEmail = response.UserEmail,
            Role = response.Role,
            Comment = response.Comment,
            LastActive = response.LastActive,
            Credits = response.Credits
        };
    }
}
