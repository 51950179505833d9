using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Core.Organizations.Models;

namespace NorbeTo.Core.Organizations.Messages;

/// <summary>
/// Sent through the messenger with the new organization's id as Value.
/// </summary>
public sealed class OrganizationCreatedMessage(Guid organizationId) : ValueChangedMessage<Guid>(organizationId);

/// <summary>
/// Carries the whole accepted invitation, not only the organization id.
/// </summary>
public sealed class OrganizationJoinedMessage(OrganizationInvitationResponse invitation)
    : ValueChangedMessage<OrganizationInvitationResponse>(invitation);

public sealed class OrganizationLeftMessage(Guid organizationId) : ValueChangedMessage<Guid>(organizationId);

public sealed class OrganizationDeletedMessage(Guid organizationId) : ValueChangedMessage<Guid>(organizationId);
