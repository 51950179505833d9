/*
 * Typed client for the server's organization API. Each method maps one operation to an HTTP method
 * and a relative path and delegates to the HttpClientBase send helpers, so calls return a Result
 * instead of throwing on HTTP errors. Requests go through the Server named client, whose base
 * address resolves the relative paths. Methods that expect data use SendAsync<T> and fail when the
 * body deserializes to null. Accept, reject, leave and delete use the Result overload, which
 * ignores the success body.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Domain.Organizations;

namespace NorbeTo.Core.ExternalClients.Server;

/// <summary>
/// Passing HttpClientNames.Server takes the connection settings from that factory registration.
/// PropagateNetworkErrors is not overridden, so outages come back as NetworkUnavailable results.
/// </summary>
public class OrganizationHttpClient(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory)
    : HttpClientBase(loggerFactory, httpClientFactory, HttpClientNames.Server)
{
    /// <summary>
    /// POSTs the request object as camelCase JSON. A 400 or 409 reply surfaces the server's message
    /// through ReadErrorMessageAsync.
    /// </summary>
    public Task<Result<CreateOrganizationResponse>> CreateOrganization(
        CreateOrganizationRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<CreateOrganizationResponse>(HttpMethod.Post, "api/organization", request, cancellationToken);

    public Task<Result<PagedResult<OrganizationMemberResponse>>> GetOrganizationMembers(
        Guid organizationId,
        int page = 1,
        int pageSize = 20,
        string? searchText = null,
        CancellationToken cancellationToken = default)
    {
        // For example, page 2, pageSize 20 and search "a b" build
        // api/organization/{id}/member?page=2&pageSize=20&search=a%20b.
        string url = $"api/organization/{organizationId}/member?page={page}&pageSize={pageSize}";
        // Null, empty or whitespace-only search text leaves the search parameter out entirely.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // EscapeDataString keeps &, = and spaces in the text from breaking the query string.
            url += $"&search={Uri.EscapeDataString(searchText)}";
        }

        // The query string is already in the URL, so null content sends a plain GET with no body.
        return SendAsync<PagedResult<OrganizationMemberResponse>>(
            HttpMethod.Get,
            url,
            null,
            cancellationToken);
    }

    /// <summary>
    /// The body is an InviteMemberRequest, written as userEmail and role after camelCase
    /// serialization, and the role is written under the shared serializer options.
    /// </summary>
    public Task<Result<OrganizationInvitationResponse>> InviteToOrganization(
        Guid organizationId,
        string userEmail,
        OrganizationMemberRole role,
        CancellationToken cancellationToken = default)
        => SendAsync<OrganizationInvitationResponse>(
            HttpMethod.Post,
            $"api/organization/{organizationId}/invite",
            new InviteMemberRequest { UserEmail = userEmail, Role = role },
            cancellationToken);

    /// <summary>
    /// userId is a string path segment, unlike the Guid organization id. The DELETE reply is still
    /// deserialized, as RemoveMemberResponse.
    /// </summary>
    public Task<Result<RemoveMemberResponse>> RemoveOrganizationMember(
        Guid organizationId,
        string userId,
        CancellationToken cancellationToken = default)
        => SendAsync<RemoveMemberResponse>(
            HttpMethod.Delete,
            $"api/organization/{organizationId}/member/{userId}",
            null,
            cancellationToken);

    /// <summary>
    /// The path has no organization id. The JSON array reply is read into an IReadOnlyCollection,
    /// and an empty array is still a success.
    /// </summary>
    public Task<Result<IReadOnlyCollection<UserOrganizationMemberResponse>>> GetUserOrganizationMemberships(
        CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyCollection<UserOrganizationMemberResponse>>(
            HttpMethod.Get,
            "api/organization/member",
            null,
            cancellationToken);

    /// <summary>
    /// Uses the same path root as GetOrganizationInvites but has no organization segment.
    /// </summary>
    public Task<Result<IReadOnlyCollection<OrganizationInvitationResponse>>> GetUserInvites(
        CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyCollection<OrganizationInvitationResponse>>(
            HttpMethod.Get,
            "api/organization/invite",
            null,
            cancellationToken);

    public Task<Result<IReadOnlyCollection<OrganizationInvitationResponse>>> GetOrganizationInvites(
        Guid organizationId,
        CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyCollection<OrganizationInvitationResponse>>(
            HttpMethod.Get,
            $"api/organization/{organizationId}/invite",
            null,
            cancellationToken);

    /// <summary>
    /// Reads the admin dashboard data for one organization from its dashboard/admin path.
    /// </summary>
    public Task<Result<AdminDashboardData>> GetAdminDashboardData(
        Guid organizationId,
        CancellationToken cancellationToken = default)
        => SendAsync<AdminDashboardData>(
            HttpMethod.Get,
            $"api/organization/{organizationId}/dashboard/admin",
            null,
            cancellationToken);

    /// <summary>
    /// A POST with no body. Any 2xx counts as success, and the reply body is not read.
    /// </summary>
    public Task<Result> AcceptInvitation(
        Guid organizationId,
        Guid invitationId,
        CancellationToken cancellationToken = default)
        => SendAsync(
            HttpMethod.Post,
            $"api/organization/{organizationId}/invite/{invitationId}/accept",
            null,
            cancellationToken);

    /// <summary>
    /// Differs from AcceptInvitation only in the final path segment.
    /// </summary>
    public Task<Result> RejectInvitation(
        Guid organizationId,
        Guid invitationId,
        CancellationToken cancellationToken = default)
        => SendAsync(
            HttpMethod.Post,
            $"api/organization/{organizationId}/invite/{invitationId}/reject",
            null,
            cancellationToken);

    /// <summary>
    /// Page values are interpolated directly, so page 1 and pageSize 20 give
    /// ?page=1&amp;pageSize=20.
    /// </summary>
    public Task<Result<PagedResult<OrganizationCreditTransactionResponse>>> GetOrganizationCreditHistory(
        Guid organizationId,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
        => SendAsync<PagedResult<OrganizationCreditTransactionResponse>>(
            HttpMethod.Get,
            $"api/organization/{organizationId}/credits/history?page={page}&pageSize={pageSize}",
            null,
            cancellationToken);

    /// <summary>
    /// Returns the same history shape as the organization-wide call, narrowed by a member segment
    /// in the path.
    /// </summary>
    public Task<Result<PagedResult<OrganizationCreditTransactionResponse>>> GetUserCreditHistory(
        Guid organizationId,
        string userId,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
        => SendAsync<PagedResult<OrganizationCreditTransactionResponse>>(
            HttpMethod.Get,
            $"api/organization/{organizationId}/member/{userId}/credits/history?page={page}&pageSize={pageSize}",
            null,
            cancellationToken);

    /// <summary>
    /// Allocate and deduct send the same UpdateUserCreditsRequest body. Only the last path segment,
    /// allocate or deduct, differs, and the decimal amount is passed as given.
    /// </summary>
    public Task<Result<UpdateUserCreditsResponse>> AllocateUserCredits(
        Guid organizationId,
        string userId,
        decimal amount,
        CancellationToken cancellationToken = default)
        => SendAsync<UpdateUserCreditsResponse>(
            HttpMethod.Post,
            $"api/organization/{organizationId}/member/{userId}/credits/allocate",
            new UpdateUserCreditsRequest { Amount = amount },
            cancellationToken);

    public Task<Result<UpdateUserCreditsResponse>> DeductUserCredits(
        Guid organizationId,
        string userId,
        decimal amount,
        CancellationToken cancellationToken = default)
        => SendAsync<UpdateUserCreditsResponse>(
            HttpMethod.Post,
            $"api/organization/{organizationId}/member/{userId}/credits/deduct",
            new UpdateUserCreditsRequest { Amount = amount },
            cancellationToken);

    /// <summary>
    /// Uses the same path as RemoveOrganizationMember, but with GET instead of DELETE.
    /// </summary>
    public Task<Result<OrganizationMemberDetailsResponse>> GetMemberDetails(
        Guid organizationId,
        string userId,
        CancellationToken cancellationToken = default)
        => SendAsync<OrganizationMemberDetailsResponse>(
            HttpMethod.Get,
            $"api/organization/{organizationId}/member/{userId}",
            null,
            cancellationToken);

    /// <summary>
    /// Targets member/me instead of a user id. Unlike most methods here, the cancellation token has
    /// no default.
    /// </summary>
    public Task<Result> LeaveOrganization(
        Guid organizationId,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Delete,
            $"api/organization/{organizationId}/member/me",
            null,
            cancellationToken);

    /// <summary>
    /// Sends a DELETE to the organization path itself and, like LeaveOrganization, requires a
    /// cancellation token.
    /// </summary>
    public Task<Result> DeleteOrganization(
        Guid organizationId,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Delete,
            $"api/organization/{organizationId}",
            null,
            cancellationToken);
}
