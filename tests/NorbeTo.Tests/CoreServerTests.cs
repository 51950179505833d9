/*
 * Drives Core's server paths end to end through providers built by CoreServices over a FakeServer
 * that answers per request and records each request with its body. The paths covered are sign-in
 * and token refresh, sign-out requested by the server, routing of generation updates, error
 * mapping and retry, cloud project saves, payments and organization paging. Each test checks both
 * sides: what the fake received (path, query, headers, JSON or multipart body, request count) and
 * what Core returned or changed in its state. Server updates are simulated by sending messages on
 * WeakReferenceMessenger.Default. Each recipient a test registers is unregistered again before its
 * assertions, so later tests don't receive its messages.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorbeTo.Core;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.ExternalClients;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.ExternalClients.Server.Payment;
using NorbeTo.Core.Fingerprints;
using NorbeTo.Core.Generation.Messages;
using NorbeTo.Core.Generation.Models;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Messages;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.Core.Projects.Cloud;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Tools.Contracts;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.ImageGeneration;
using NorbeTo.Services.Generation;
using Xunit;
using static NorbeTo.Tests.TestServices;

namespace NorbeTo.Tests;

/// <summary>
/// The server jobs through Core's own clients and handlers, wired as Core registers them, with a
/// test handler in place of the network. The tests share the stored token, so they run in one
/// class (one at a time).
/// </summary>
public class CoreServerTests
{
    /// <summary>
    /// The node, tool-window and history presenters (WPF in the app). It records what the node and
    /// the tool-window ones are handed, each apart.
    /// </summary>
    private sealed class Presenters : IGenerationNodePresenterService, IGenerationToolPresenterService, IGenerationHistoryPresenterService
    {
        /// <summary>
        /// Each call is stored as "verb id" text, so the routing test can compare whole ordered
        /// sequences.
        /// </summary>
        public List<string> NodeCalls { get; } = [];
        /// <summary>
        /// Tool-window calls go to a list of their own, so a message handed to the wrong presenter
        /// shows up as a mismatch.
        /// </summary>
        public List<string> ToolCalls { get; } = [];

        /// <summary>
        /// Records only the node the pending placeholder is shown on; the request and the image
        /// details are not looked at.
        /// </summary>
        public Task PendingGeneration(InferenceWorkflowItem workflowItem, MediaGenerationRequest request, ImageDetails imageDetails, Guid dummyNodeId)
        {
            NodeCalls.Add($"pending {dummyNodeId}");
            return Task.CompletedTask;
        }

        public void UpdateProgress(InferenceWorkflowItem message) => NodeCalls.Add($"progress {message.InferenceAttemptId}");
        public void SetSucceeded(InferenceWorkflowItem message, Guid nodeId) => NodeCalls.Add($"succeeded {nodeId}");
        public void SetFailed(InferenceWorkflowItem message, Guid nodeId) => NodeCalls.Add($"failed {nodeId}");
        /// <summary>
        /// Writes the same "failed" text as SetFailed, so the tests can tell that a node failed but
        /// not through which method.
        /// </summary>
        public void SetFailedInternal(Guid nodeId, string error) => NodeCalls.Add($"failed {nodeId}");
        public void Reset(Guid nodeId) => NodeCalls.Add($"reset {nodeId}");
        /// <summary>
        /// These are explicit implementations because the tool presenter's SetSucceeded and
        /// SetFailed have the same signatures as the node presenter's. Only calls made through
        /// IGenerationToolPresenterService land in ToolCalls.
        /// </summary>
        void IGenerationToolPresenterService.SetSucceeded(InferenceWorkflowItem message, Guid toolWindowId) => ToolCalls.Add($"succeeded {toolWindowId}");
        void IGenerationToolPresenterService.SetFailed(InferenceWorkflowItem message, Guid toolWindowId) => ToolCalls.Add($"failed {toolWindowId}");
        /// <summary>
        /// Tool registration and the history presenter's members do nothing; the tests only check
        /// node and tool outcomes.
        /// </summary>
        public void RegisterTool(Guid toolWindowId, object pulseKey, Action<string> showResult) { }
        public void Attach(System.Collections.ObjectModel.ObservableCollection<InferenceWorkflowItem> items) { }
        public void Detach(System.Collections.ObjectModel.ObservableCollection<InferenceWorkflowItem> items) { }
        public void Update(InferenceWorkflowItem item) { }
    }

    [Fact]
    public async Task SignIn_StoresTheToken_AndLaterRequestsCarryItAndTheFingerprint()
    {
        var token = Jwt("user-1", DateTime.UtcNow.AddHours(1));
        // The login path returns the token pair. Every other path, here the customer request, gets
        // a credits balance of 12.5.
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/account/login" => Json(new { succeeded = true, accessToken = token, refreshToken = "r1", expiresAt = DateTime.UtcNow.AddDays(1) }),
            _ => Json(new { creditsBalance = 12.5m })
        });
        using var provider = CoreServices(server);
        var auth = provider.GetRequiredService<IAuthService>();

        // Login must have stored the token before GetCustomer runs. The second recorded request
        // has to carry it as a Bearer header, together with an X-Appfpt header equal to the
        // fingerprint service's value.
        var login = await auth.Login("a@b.c", "Secret-1", rememberMe: true);
        var customer = await provider.GetRequiredService<IPaymentService>().GetCustomer();

        Assert.True(login.Succeeded);
        Assert.True(provider.GetRequiredService<IJwtManager>().HasValidToken());
        Assert.Contains("\"email\":\"a@b.c\"", server.Requests[0].Body);
        Assert.Equal(12.5m, customer.Value.CreditsBalance);
        var customerRequest = server.Requests[1].Request;
        Assert.Equal($"Bearer {token}", customerRequest.Headers.Authorization?.ToString());
        Assert.Equal(provider.GetRequiredService<IClientFingerprintService>().GetFingerprint(), customerRequest.Headers.GetValues("X-Appfpt").Single());
    }

    [Fact]
    public async Task ExpiredToken_IsRefreshedBeforeTheRequest_AndA401IsReported()
    {
        var fresh = Jwt("user-1", DateTime.UtcNow.AddHours(1));
        // Only the refresh endpoint succeeds. The request sent afterwards with the new token still
        // gets a 401, so the test sees both the refresh and how the 401 is reported.
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/account/refresh-token" => Json(new { accessToken = fresh, refreshToken = "r2", expiresAt = DateTime.UtcNow.AddDays(1) }),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized)
        });
        using var provider = CoreServices(server);
        // The access token expired five minutes ago while the refresh expiry is a day away. The
        // client must therefore refresh first: request 0 is the refresh carrying r1, and request 1
        // carries the fresh token.
        provider.GetRequiredService<IJwtManager>().SaveToken(new AuthToken(Jwt("user-1", DateTime.UtcNow.AddMinutes(-5)), "r1", DateTime.UtcNow.AddDays(1)));
        var recipient = new object();
        HttpRequestUnauthorizedMessage? reported = null;
        // Captures the unauthorized notice Core broadcasts. The recipient is unregistered right
        // after the call, so the handler does not outlive this test.
        WeakReferenceMessenger.Default.Register<HttpRequestUnauthorizedMessage>(recipient, (_, m) => reported = m);

        var result = await provider.GetRequiredService<ServerHttpClient>().GetFeatureFlags();
        WeakReferenceMessenger.Default.UnregisterAll(recipient);

        Assert.Equal("/api/account/refresh-token", server.Requests[0].Request.RequestUri!.AbsolutePath);
        Assert.Contains("\"refreshToken\":\"r1\"", server.Requests[0].Body);
        Assert.Equal($"Bearer {fresh}", server.Requests[1].Request.Headers.Authorization?.ToString());
        Assert.Equal(fresh, provider.GetRequiredService<IJwtManager>().GetToken().AccessToken);
        Assert.False(result.Succeeded);
        Assert.Equal(HttpStatusCode.Unauthorized, result.StatusCode);
        // Assert.Same requires the notice to hold the very request object the 401 answered.
        Assert.Same(server.Requests[1].Request, reported?.Request);
    }

    [Fact]
    public async Task SignOut_RequestedByTheServer_StopsRequests_AndSigningOutRemovesTheToken()
    {
        // Every request gets an empty flag dictionary, so the only refused call is the one Core
        // refuses itself.
        var server = new FakeServer((_, _) => Json(new Dictionary<string, bool>()));
        using var provider = CoreServices(server);
        var jwt = provider.GetRequiredService<IJwtManager>();
        SignIn(provider);
        var client = provider.GetRequiredService<ServerHttpClient>();
        var auth = provider.GetRequiredService<IAuthService>();

        // As the realtime handler does on the server's sign-out notice.
        provider.GetRequiredService<SignOutRequestService>().RequestSignOut("Password changed");
        // After RequestSignOut, the client throws OperationCanceledException, with a message
        // mentioning signing out, instead of sending anything.
        var refused = await Assert.ThrowsAsync<OperationCanceledException>(() => client.GetFeatureFlags());
        await auth.SignOut();
        // Once SignOut has removed the token, requests go out again without credentials. The
        // single recorded request also shows that neither the refused call nor SignOut reached the
        // server.
        var anonymous = await client.GetFeatureFlags();

        Assert.Contains("signing out", refused.Message);
        Assert.Null(jwt.GetToken());
        Assert.True(anonymous.Succeeded);
        Assert.Null(Assert.Single(server.Requests).Request.Headers.Authorization);
    }

    [Fact]
    public async Task Generation_RoutesEachServerMessageToThePresenterOfItsAttempt_AndIgnoresAnotherClients()
    {
        // Two attempt ids and the two targets they must be routed to.
        Guid nodeAttempt = Guid.NewGuid(), toolAttempt = Guid.NewGuid(), nodeId = Guid.NewGuid(), toolWindowId = Guid.NewGuid();
        var attempts = new Queue<Guid>([nodeAttempt, toolAttempt]);
        // The fake hands out the queued attempt ids in order: the node generation gets nodeAttempt
        // and the tool generation gets toolAttempt. The assertions rely on each later message
        // being matched back to the attempt id its request received.
        var server = new FakeServer((_, _) => Json(new { inferenceAttemptId = attempts.Dequeue(), createdAt = DateTime.UtcNow, status = "Created" }));
        using var provider = CoreServices(server);
        var presenters = new Presenters();
        // Presenters fills the node, tool and history presenter slots. The painter slot gets a
        // GenerationPainterPresenterService over the provider's IFileResolver.
        var generation = new GenerationService(provider.GetRequiredService<ServerHttpClient>(), presenters, presenters,
            new GenerationPainterPresenterService(provider.GetRequiredService<IFileResolver>()), presenters, NullLogger<GenerationService>.Instance);

        // Starting on a node also shows the pending state, which is the first NodeCalls entry.
        Assert.True((await generation.GenerateOnNode(new MediaGenerationRequest { EngineId = Guid.NewGuid(), Prompt = "Villa at dusk" }, new ImageDetails(), nodeId)).Succeeded);
        Assert.True((await generation.GenerateOnTool(new PanoramaToolRequest { MediaIds = [Guid.NewGuid()] }, new object(), toolWindowId)).Succeeded);
        // The server's updates as the realtime handler passes them on; the first is another client's.
        foreach (var (attempt, status) in new[] { (Guid.NewGuid(), InferenceJobStatus.Failed), (nodeAttempt, InferenceJobStatus.Succeeded), (toolAttempt, InferenceJobStatus.Failed) })
            WeakReferenceMessenger.Default.Send(new InferenceServerMessage(new InferenceWorkflowItem { InferenceAttemptId = attempt, CreatedAt = DateTime.UtcNow, Status = status }));
        // Unregisters the service from the default messenger, so InferenceServerMessages sent by
        // later tests don't reach it.
        WeakReferenceMessenger.Default.UnregisterAll(generation);

        // The unknown attempt's Failed left no trace. nodeAttempt's Succeeded reached the node
        // presenter after its pending call, and toolAttempt's Failed reached only the tool-window
        // presenter.
        Assert.Equal([$"pending {nodeId}", $"succeeded {nodeId}"], presenters.NodeCalls);
        Assert.Equal([$"failed {toolWindowId}"], presenters.ToolCalls);
    }

    [Fact]
    public async Task SignUp_SendsTheRegistration_AndAServerErrorBodyBecomesAFailedResult()
    {
        // Registration answers with a resend token. Every other path, here forgot-password,
        // answers 400 with validation errors keyed by field.
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/account/register" => Json(new { codeResendToken = "resend-1" }),
            _ => Json(new { errors = new Dictionary<string, string[]> { ["Email"] = ["Unknown address"] } }, HttpStatusCode.BadRequest)
        });
        using var provider = CoreServices(server);
        var auth = provider.GetRequiredService<IAuthService>();

        // Register must send all three fields. The body is checked as parsed JSON, so property
        // order and formatting do not matter.
        var registered = await auth.Register("a@b.c", "Secret-1", "Secret-1");
        var forgot = await auth.ForgotPassword("x@b.c");

        Assert.Equal("resend-1", registered.Value.CodeResendToken);
        var body = JsonNode.Parse(server.Requests[0].Body)!;
        Assert.Equal(("a@b.c", "Secret-1", "Secret-1"), ((string?)body["email"], (string?)body["password"], (string?)body["confirmPassword"]));
        Assert.False(forgot.Succeeded);
        Assert.Equal(HttpStatusCode.BadRequest, forgot.StatusCode);
        // The error dictionary becomes "Field: message" text: {Email: [Unknown address]} gives
        // "Email: Unknown address".
        Assert.Equal("Email: Unknown address", forgot.Error);
    }

    [Fact]
    public async Task DnsFailures_AreTriedTwiceInAll()
    {
        // Every attempt throws a name-resolution error and gets no response.
        var server = new FakeServer((_, _) => throw new HttpRequestException(HttpRequestError.NameResolutionError, "no such host"));
        using var provider = CoreServices(server);

        var result = await provider.GetRequiredService<ServerHttpClient>().GetFeatureFlags();

        // The failure comes back as a result, not an exception: the NetworkUnavailable descriptor
        // with no status code, after exactly two attempts.
        Assert.Equal(ErrorDescriptor.NetworkUnavailable, result.Error);
        Assert.Null(result.StatusCode);
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task CloudSave_RefusedByItsLocalValidation_NeverReachesTheServer()
    {
        var server = new FakeServer((_, _) => Json(new { }));
        using var provider = CoreServices(server);
        SignIn(provider);
        var storage = provider.GetRequiredService<IProjectCloudStorageService>();
        // A state whose name is only blanks.
        var state = new CloudProjectState("user-1", "  ", null);

        // This save is refused locally with a 400 ProjectApiException. No request is sent, and no
        // pending save is kept.
        var refused = await Assert.ThrowsAsync<ProjectApiException>(() =>
            storage.SaveAsync(state, new ProjectDefinition { Nodes = [new NodeDto { Id = Guid.NewGuid() }] }, null, CancellationToken.None));

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Empty(server.Requests);
        Assert.False(state.HasPendingSave);
    }

    [Fact]
    public async Task CloudSave_LostConnection_KeepsTheSaveAsPending()
    {
        // Every attempt fails with a connection reset and no response.
        var server = new FakeServer((_, _) => throw new HttpRequestException(HttpRequestError.ConnectionError, "connection reset"));
        using var provider = CoreServices(server);
        SignIn(provider);
        var state = new CloudProjectState("user-1", "House", null);

        // Surfaces as IOException after a single attempt at /api/workspace, unlike the DNS case.
        // The request is kept in PendingSave with the project's name.
        await Assert.ThrowsAsync<IOException>(() => provider.GetRequiredService<IProjectCloudStorageService>()
            .SaveAsync(state, new ProjectDefinition { Name = "House" }, null, CancellationToken.None));

        Assert.Equal("/api/workspace", Assert.Single(server.Requests).Request.RequestUri!.AbsolutePath);
        Assert.Equal("House", state.PendingSave?.Request.Name);
    }

    [Fact]
    public async Task CloudSave_GoesUpWithTheCapturedNodes_AndTheBoundStateUpdatesThatProjectNextTime()
    {
        // The app's cloud save (ProjectCloudService) starts on WPF's dispatcher and captures the WPF
        // editor, which don't run here; this is the path it goes through below them: the capture
        // goes to Core's storage with a new state, and the next save sends the bound state again.
        var id = Guid.NewGuid();
        // Every save gets the same id back. The version is v2 if the multipart body already has a
        // Version field and v1 otherwise, so the second reply shows that the first save's version
        // was sent back.
        var server = new FakeServer((_, body) => Json(new
        {
            id, createdAt = DateTime.UtcNow, fileSha256 = new string('a', 64),
            version = body.Contains("name=Version") ? "v2" : "v1"
        }));
        using var provider = CoreServices(server);
        SignIn(provider);
        var storage = provider.GetRequiredService<IProjectCloudStorageService>();
        var state = new CloudProjectState("user-1", "House", null);
        var node = new NodeDto { Id = Guid.NewGuid() };
        var capture = new ProjectDefinition { Name = "House", Source = ProjectDefinition.ProjectSource.Cloud, Nodes = [node] };

        // The first save on a new state sends no Id, and its reply binds the id and v1 into the
        // state. The second save then sends Id and Version v1 as multipart fields, and its reply
        // moves the state to v2.
        var saved = await storage.SaveAsync(state, capture, null, CancellationToken.None);
        await storage.SaveAsync(state, capture, null, CancellationToken.None);

        var (first, second) = (server.Requests[0].Body, server.Requests[1].Body);
        // The project goes up encrypted, as a VMENC1: token inside the multipart body. Decrypting
        // it with the provider's IDataCryptoService and deserializing must yield the captured
        // node.
        var uploaded = JsonSerializer.Deserialize<ProjectDefinition>(provider.GetRequiredService<IDataCryptoService>()
            .Decrypt(System.Text.RegularExpressions.Regex.Match(first, @"VMENC1:\S+").Value))!;
        Assert.Equal(node.Id, Assert.Single(uploaded.Nodes).Id);
        // SaveAsync returns the same definition instance it was given.
        Assert.Same(capture, saved);
        Assert.DoesNotContain("name=Id", first);
        Assert.Contains($"name=Id\r\n\r\n{id}", second);
        Assert.Contains("name=Version\r\n\r\nv1", second);
        Assert.Equal((id, "v2"), (state.Id, state.Version));
    }

    [Fact]
    public async Task Payments_AndOrganizations_ReadTheServersAnswers()
    {
        // The customer has 3 credits and no subscription, and there is one plan without a trial.
        // Any other path, here the member listing, gets page 2 of 21 members.
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/customer" => Json(new { creditsBalance = 3, subscription = (object?)null }),
            "/api/subscription/plan" => Json(new[] { new { planId = Guid.NewGuid(), planName = "Pro", showTrial = false } }),
            _ => Json(new { items = new[] { new { userId = "u2", userEmail = "m@b.c", role = "Member", credits = 40 } }, totalCount = 21, page = 2 })
        });
        using var provider = CoreServices(server);
        var organizationId = Guid.NewGuid();

        var activation = await provider.GetRequiredService<ISubscriptionEligibilityService>().GetActivationStateAsync();
        var members = await provider.GetRequiredService<OrganizationHttpClient>().GetOrganizationMembers(organizationId, 2, 20, "a b");

        // No trial on offer but a plan to buy: a paid subscription can be started.
        Assert.Equal(SubscriptionActivationState.SubscriptionAvailable, activation.Value);
        // Page, page size and search travel in the query, with the space in the search escaped as
        // %20. Requests[^1] is the last request, the member listing.
        Assert.Equal($"/api/organization/{organizationId}/member?page=2&pageSize=20&search=a%20b", server.Requests[^1].Request.RequestUri!.PathAndQuery);
        Assert.Equal((21, 2), (members.Value.TotalCount, members.Value.Page));
        var member = Assert.Single(members.Value.Items);
        // The role arrives as the string "Member" and is read as the enum value; the credits
        // compare as decimal 40.
        Assert.Equal(("m@b.c", Domain.Organizations.OrganizationMemberRole.Member, 40m), (member.UserEmail, member.Role, member.Credits));
    }
}
