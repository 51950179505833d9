/*
 * Wraps the server's account, media upload, generation, history, prompt preset, workspace project,
 * support and feature flag routes. Each method picks a verb and a path, then hands off to one of
 * three base helpers. SendAsync takes an object or empty body, SendFormAsync takes a multipart
 * form built around MultipartFilePart, and GetAsync takes its query as a dictionary. Most methods
 * only forward their arguments. GetHistory changes its date cursor before sending, GetProjects
 * builds its query string, and SaveProject checks name, file and hash locally, returning a failed
 * Result without any request when they are invalid.
 */
using Microsoft.Extensions.Logging;
using NorbeTo.Core.ApplicationConfiguration;
using NorbeTo.Core.Authentication.Models;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ExternalClients.Multipart;
using NorbeTo.Core.Generation.Dto;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Tools.Contracts;
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Core.Support.Contracts;
using NorbeTo.Domain;
using System.Net;
using System.Net.Http;

namespace NorbeTo.Core.ExternalClients.Server;

/// <summary>
/// Typed wrapper over the server API; every call returns a Result rather than throwing for HTTP
/// failures, using the named Server client from the factory.
/// </summary>
public class ServerHttpClient : HttpClientBase
{
    /// <summary>
    /// Uses the same named client as PaymentHttpClient, so both classes send to one base address
    /// through one handler pipeline.
    /// </summary>
    public ServerHttpClient(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory)
        : base(loggerFactory, httpClientFactory, HttpClientNames.Server)
    {
    }

    /// <summary>
    /// Login and ExchangeGoogleToken both return LoginResult, so callers can treat a password login
    /// and a Google token exchange the same way afterwards.
    /// </summary>
    public Task<Result<LoginResult>> Login(LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<LoginResult>(HttpMethod.Post, "api/account/login", request, cancellationToken);
    }

    public Task<Result<RegisterResponse>> Register(RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<RegisterResponse>(HttpMethod.Post, "api/account/register", request, cancellationToken);
    }

    public Task<Result<LoginResult>> ExchangeGoogleToken(TokenExchangeRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync<LoginResult>(HttpMethod.Post, "api/account/google/exchange", request, cancellationToken);
    }

    /// <summary>
    /// These account actions request no response value; the outcome is carried only by whether the
    /// Result succeeded.
    /// </summary>
    public Task<Result> ConfirmEmail(EmailConfirmationRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, "api/account/confirm-email", request, cancellationToken);
    }

    public Task<Result> ResendConfirmationCode(ResendConfirmationCodeRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, "api/account/resend-confirmation-code", request, cancellationToken);
    }

    public Task<Result> ChangePassword(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, "api/account/change-password", request, cancellationToken);
    }

    public Task<Result> ForgotPassword(ForgotPasswordRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, "api/account/forgot-password", request, cancellationToken);
    }

    public Task<Result> ResetPassword(ResetPasswordRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, "api/account/reset-password", request, cancellationToken);
    }

    public Task<Result<MediaUploadResponse>> UploadImage(StreamContent imageStream, string name, bool privateMode,
        CancellationToken cancellationToken = default)
    {
        // The content type is fixed to image/jpeg whatever the stream holds, and the caller's name
        // becomes the file name of the part.
        var requestModel = new ImageUploadForm
        {
            PrivateMode = privateMode,
            Image = new MultipartFilePart(imageStream, name, "image/jpeg"),
        };
        return SendFormAsync<MediaUploadResponse>(HttpMethod.Post, "api/image/upload-v2", requestModel, cancellationToken);
    }

    public Task<Result<MediaUploadResponse>> UploadVideo(StreamContent videoStream, string name, bool privateMode,
        CancellationToken cancellationToken = default)
    {
        // As with images, the content type is fixed, here to video/mp4, and the video goes to a
        // different route than image uploads.
        var requestModel = new VideoUploadForm
        {
            PrivateMode = privateMode,
            Video = new MultipartFilePart(videoStream, name, "video/mp4"),
        };
        return SendFormAsync<MediaUploadResponse>(HttpMethod.Post, "api/media-assets/upload-video", requestModel,
            cancellationToken);
    }

    public Task<Result<MediaThumbnailUpdateResponse>> UpdateThumbnail(Guid mediaId, StreamContent imageStream,
        CancellationToken cancellationToken = default)
    {
        // The caller gives no name; each call makes a fresh file name from a new Guid followed by
        // ".thumb.jpg", and mediaId says which media gets the thumbnail.
        var requestModel = new UpdateThumbnailForm
        {
            MediaId = mediaId,
            Image = new MultipartFilePart(imageStream, $"{Guid.NewGuid()}.thumb.jpg", "image/jpeg"),
        };
        return SendFormAsync<MediaThumbnailUpdateResponse>(HttpMethod.Post, "api/image/update-thumbnail", requestModel,
            cancellationToken);
    }

    /// <summary>
    /// ToolMake and ToolCost take the same ToolRequest, so a caller can price a tool request and
    /// then make it with the same object.
    /// </summary>
    public Task<Result<InferenceWorkflowItem>> ToolMake(ToolRequest request, CancellationToken cancellationToken = default)
        => SendAsync<InferenceWorkflowItem>(HttpMethod.Post, "api/tools/make", request, cancellationToken);

    public Task<Result<ToolCostResponse>> ToolCost(ToolRequest request, CancellationToken cancellationToken = default)
        => SendAsync<ToolCostResponse>(HttpMethod.Post, "api/tools/cost", request, cancellationToken);

    public Task<Result<InferenceWorkflowItem>> Generate(MediaGenerationRequest request, CancellationToken cancellationToken = default)
        => SendAsync<InferenceWorkflowItem>(HttpMethod.Post, "api/inference/generate-v5", request, cancellationToken);

    /// <summary>
    /// No value type is requested, so the only answer about existence is the success or failure
    /// state of the Result.
    /// </summary>
    public Task<Result> MediaExist(Guid mediaId, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Get, $"api/image/media-exist/{mediaId}", null, cancellationToken);
    }

    public Task<Result> DeleteInference(Guid inferenceAttemptId, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Delete, $"api/inference/{inferenceAttemptId}", null, cancellationToken);
    }

    /// <summary>
    /// Takes no cancellation token, so a cancel request cannot itself be cancelled once sent.
    /// </summary>
    public Task<Result> CancelGeneration(string id)
    {
        // The id is joined into the path without escaping.
        return SendAsync(HttpMethod.Post, "api/image/generate/" + id + "/cancel",null,CancellationToken.None);
    }

    /// <summary>
    /// Pages are requested newest-first from the server's side, with the cursor given as a date;
    /// pageSize defaults to 20 and mediaKind null applies no kind filter value.
    /// </summary>
    public Task<Result<KeySetPaginatedResult<InferenceWorkflowItem>>> GetHistory(DateTime? lastCreatedDate, int pageSize = 20, MediaKind? mediaKind = null, CancellationToken cancellationToken = default)
    {
        // Keyset paging: pass the CreatedDate of the last item seen to get the next page, or null
        // for the first page. The server reads the date as UTC, so only a local date is converted.
        if (lastCreatedDate?.Kind == DateTimeKind.Local)
        {
            // A DateTime with Unspecified kind is left unchanged and is still written with the Z
            // suffix below, so it is sent as if it were already UTC.
            lastCreatedDate = lastCreatedDate.Value.ToUniversalTime();
        }

        // The date is formatted with the invariant culture, millisecond precision and a literal Z.
        // A null cursor and a null mediaKind are given empty-string values rather than being left
        // out of the dictionary.
        return GetAsync<KeySetPaginatedResult<InferenceWorkflowItem>>(HttpMethod.Get, "api/image/history-v4", new Dictionary<string, string>
        {
            { "lastCreatedDate", lastCreatedDate != null ? lastCreatedDate.Value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) : "" },
            { "pageSize", pageSize.ToString() },
            { "mediaKind", mediaKind?.ToString() ?? "" }
        }, cancellationToken);
    }

    public Task<Result<CostResponse>> CheckCost(CostRequest request, CancellationToken cancellationToken = default)
    {
        return SendAsync<CostResponse>(HttpMethod.Post, "api/customer/check-cost-v2", request, cancellationToken);
    }

    /// <summary>
    /// Workflow and attempt-status reads use POST so the request object can travel as a body
    /// instead of in the query string.
    /// </summary>
    public Task<Result<List<InferenceWorkflowItem>>> GetWorkflow(InferenceWorkflowRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<List<InferenceWorkflowItem>>(HttpMethod.Post, "api/image/workflow-v3", request,
            cancellationToken);
    }

    public Task<Result<List<InferenceWorkflowItem>>> GetInferenceAttemptsStatus(InferenceAttemptsStatusRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<List<InferenceWorkflowItem>>(HttpMethod.Post, "api/image/attempts-status-v2", request,
            cancellationToken);
    }

    /// <summary>
    /// This route returns shared presets from client configuration, while GetMyPromptPresets reads
    /// the user's own presets from user configuration.
    /// </summary>
    public Task<Result<List<PromptPresetResponse>>> GetPromptPresets(CancellationToken cancellationToken = default)
    {
        return SendAsync<List<PromptPresetResponse>>(HttpMethod.Get, "api/clientconfiguration/get-prompt-presets", null,
            cancellationToken);
    }

    public Task<Result<List<PromptPresetResponse>>> GetMyPromptPresets(CancellationToken cancellationToken = default)
    {
        return SendAsync<List<PromptPresetResponse>>(HttpMethod.Get, "api/userconfiguration/my-prompt-presets", null,
            cancellationToken);
    }

    /// <summary>
    /// The Guid is interpolated with its default format into the path.
    /// </summary>
    public Task<Result<PromptPresetResponse>> GetMyPromptPresetById(Guid id, CancellationToken cancellationToken = default)
    {
        return SendAsync<PromptPresetResponse>(HttpMethod.Get, $"api/userconfiguration/my-prompt-presets/{id}", null,
            cancellationToken);
    }

    public Task<Result<PromptPresetResponse>> CreateMyPromptPreset(AddUserPromptPresetRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<PromptPresetResponse>(HttpMethod.Post, "api/userconfiguration/create-prompt-preset", request,
            cancellationToken);
    }

    public Task<Result<PromptPresetResponse>> UpdateMyPromptPreset(UpdateUserPromptPresetRequest request,
        CancellationToken cancellationToken = default)
    {
        // Updating uses PUT with the whole request as body; the preset id is not part of this
        // path.
        return SendAsync<PromptPresetResponse>(HttpMethod.Put, "api/userconfiguration/update-prompt-preset", request,
            cancellationToken);
    }

    public Task<Result> DeleteMyPromptPreset(Guid id, CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Delete, $"api/userconfiguration/delete-prompt-preset/{id}", null, cancellationToken);
    }

    public Task<Result<List<ClientInferenceEngineResponse>>> GetClientEngines(CancellationToken cancellationToken = default)
    {
        // An empty query dictionary sends the request with no parameters.
        return GetAsync<List<ClientInferenceEngineResponse>>(
            HttpMethod.Get,
            "api/clientconfiguration/get-client-engines-v2",
            new Dictionary<string, string>(),
            cancellationToken);
    }

    /// <summary>
    /// The v3 route returns the same response type as v2, so callers can switch between them
    /// without changing types.
    /// </summary>
    public Task<Result<List<ClientInferenceEngineResponse>>> GetClientEnginesV3(CancellationToken cancellationToken = default)
    {
        return GetAsync<List<ClientInferenceEngineResponse>>(
            HttpMethod.Get,
            "api/clientconfiguration/get-client-engines-v3",
            new Dictionary<string, string>(),
            cancellationToken);
    }

    /// <summary>
    /// The cancellation token comes before the optional folder and sharedAccessOnly parameters, so
    /// callers that set those must pass a token or use named arguments. For example, page 2,
    /// pageSize 50 and folder "My Work" give
    /// "api/workspace?page=2&amp;pageSize=50&amp;folder=My%20Work".
    /// </summary>
    public Task<Result<PagedResult<ProjectResponse>>> GetProjects(int page, int pageSize,
        CancellationToken cancellationToken = default, string? folder = null, bool sharedAccessOnly = false)
    {
        // Builds the query by hand; the folder is escaped, but page and pageSize are integers and
        // need none.
        var query = $"?page={page}&pageSize={pageSize}";
        // A null, empty or whitespace-only folder is dropped entirely instead of being sent as an
        // empty value.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            query += "&folder=" + Uri.EscapeDataString(folder);
        }
        // The flag is only added when true, so false and absent mean the same to the server.
        if (sharedAccessOnly)
        {
            query += "&sharedAccessOnly=true";
        }
        return SendAsync<PagedResult<ProjectResponse>>(
            HttpMethod.Get,
            $"api/workspace{query}",
            null,
            cancellationToken);
    }

    public Task<Result<List<ProjectFolderResponse>>> GetProjectFolders(CancellationToken cancellationToken = default)
    {
        return SendAsync<List<ProjectFolderResponse>>(
            HttpMethod.Get,
            "api/workspace/folders",
            null,
            cancellationToken);
    }

    /// <summary>
    /// The D format writes the Guid as 32 hex digits in hyphenated groups, the same format used on
    /// every workspace route in this class.
    /// </summary>
    public Task<Result<ProjectResponse>> GetProject(Guid id, CancellationToken cancellationToken = default)
    {
        return SendAsync<ProjectResponse>(
            HttpMethod.Get,
            $"api/workspace/{id:D}",
            null,
            cancellationToken);
    }

    public Task<Result<ProjectResponse>> GetSharedProject(string token, CancellationToken cancellationToken = default)
    {
        // The token is escaped, so a character such as / stays inside the one path segment instead
        // of splitting the route.
        return SendAsync<ProjectResponse>(
            HttpMethod.Get,
            "api/workspace/shared/" + Uri.EscapeDataString(token),
            null,
            cancellationToken);
    }

    public Task<Result<ProjectSaveResponse>> SaveProject(ProjectSaveRequest request, CancellationToken cancellationToken = default)
    {
        // Rejects bad input locally with a 400-style Result so no upload is attempted; the length
        // check uses the trimmed name, matching what is sent.
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 256
            || request.File.Length == 0)
        {
            // For example, a name of only spaces, a trimmed name of 257 characters, or a
            // zero-length file each fails here without any network call.
            return Task.FromResult(Result<ProjectSaveResponse>.Failure(
                "A project requires a nonempty file and a name between 1 and 256 characters.",
                HttpStatusCode.BadRequest));
        }

        // A null hash fails here because null?.Length is not 64, so the Any call below never sees
        // null.
        if (request.FileSha256?.Length != 64
            || request.FileSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            return Task.FromResult(Result<ProjectSaveResponse>.Failure(
                "A project requires a 64-character hexadecimal SHA-256 hash.",
                HttpStatusCode.BadRequest));
        }

        // The name is trimmed before sending, and Version is sent only when Id is set, so a new
        // project (Id null) never carries a version. The MemoryStream wraps the caller's byte
        // array without copying it and cannot write to it. The file part always uses the name
        // project.vm with a generic binary content type.
        var form = new ProjectSaveFormRequest
        {
            Name = request.Name.Trim(),
            Folder = request.Folder,
            FileSha256 = request.FileSha256,
            Id = request.Id,
            Version = request.Id is null ? null : request.Version,
            CoverMediaId = request.CoverMediaId,
            File = new MultipartFilePart(
                new StreamContent(new MemoryStream(request.File, false)),
                "project.vm",
                "application/octet-stream"),
        };
        // The 20,000,000 byte cap applies only to this form; other uploads use the base class
        // default.
        return SendFormAsync<ProjectSaveResponse>(
            HttpMethod.Post,
            "api/workspace",
            form,
            cancellationToken,
            maxContentLength: 20_000_000);
    }

    /// <summary>
    /// PATCH on the name sub-route changes only the name and returns the updated project.
    /// </summary>
    public Task<Result<ProjectResponse>> RenameProject(Guid id, ProjectRenameRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<ProjectResponse>(
            HttpMethod.Patch,
            $"api/workspace/{id:D}/name",
            request,
            cancellationToken);
    }

    public Task<Result> DeleteProject(Guid id, CancellationToken cancellationToken = default)
    {
        return SendAsync(
            HttpMethod.Delete,
            $"api/workspace/{id:D}",
            null,
            cancellationToken);
    }

    /// <summary>
    /// Create and grant differ only by the trailing /create segment; both POST a TokenAccessRequest
    /// and return a TokenAccessResponse.
    /// </summary>
    public Task<Result<TokenAccessResponse>> CreateProjectTokenAccess(Guid projectId,
        TokenAccessRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<TokenAccessResponse>(
            HttpMethod.Post,
            $"api/workspace/{projectId:D}/token-access/create",
            request,
            cancellationToken);
    }

    public Task<Result<TokenAccessResponse>> GrantProjectTokenAccess(Guid projectId,
        TokenAccessRequest request,
        CancellationToken cancellationToken = default)
    {
        return SendAsync<TokenAccessResponse>(
            HttpMethod.Post,
            $"api/workspace/{projectId:D}/token-access",
            request,
            cancellationToken);
    }

    /// <summary>
    /// Revoking sends DELETE to the same path that GrantProjectTokenAccess posts to, with no body.
    /// </summary>
    public Task<Result> RevokeProjectTokenAccess(Guid projectId, CancellationToken cancellationToken = default)
    {
        return SendAsync(
            HttpMethod.Delete,
            $"api/workspace/{projectId:D}/token-access",
            null,
            cancellationToken);
    }

    public Task<Result> SendContactTicket(ContactTicketRequest request, CancellationToken cancellationToken = default)
    {
        // The request object itself is passed as the multipart form rather than as a body object,
        // and no response value is read.
        return SendFormAsync(
            HttpMethod.Post,
            "api/support/tickets/create",
            request,
            cancellationToken);
    }

    public Task<Result<Dictionary<string, bool>>> GetFeatureFlags(CancellationToken cancellationToken = default)
    {
        // The result maps each flag name to whether it is on; the empty query dictionary sends no
        // parameters.
        return GetAsync<Dictionary<string, bool>>(
            HttpMethod.Get,
            "api/feature-flags",
            new Dictionary<string, string>(),
            cancellationToken);
    }
}
