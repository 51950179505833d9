/*
 * Runs the signed-in user's cloud project operations against the server: listing, renaming,
 * deleting, sharing, saving and loading. Server calls go through RequestAsync, which binds each
 * call to an expected user id, checks that the account is unchanged before and after the request,
 * and turns failed results into exceptions. Saves on one CloudProjectState are serialized by its
 * SaveLock. A save whose outcome is unknown is kept as PendingSave and compared with the server
 * copy by hash before anything new is uploaded. Loads read metadata from the server, download the
 * file from the URL it names, then decrypt and deserialize it on a pool thread.
 */
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Services;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.Workspaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace NorbeTo.Core.Projects.Cloud
{
    public sealed class ProjectCloudStorageService : IProjectCloudStorageService
    {
        private readonly ExternalClients.Server.ServerHttpClient _serverHttpClient;
        private readonly IDataCryptoService _dataCryptoService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IJwtManager _jwtManager;
        private readonly SignOutRequestService _signOutRequests;
        public ProjectCloudStorageService(ExternalClients.Server.ServerHttpClient server, IDataCryptoService crypto, IHttpClientFactory httpClientFactory, IJwtManager jwtManager, SignOutRequestService signOutRequests)
        {
            _serverHttpClient = server ?? throw new ArgumentNullException(nameof(server));
            _dataCryptoService = crypto ?? throw new ArgumentNullException(nameof(crypto));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _jwtManager = jwtManager ?? throw new ArgumentNullException(nameof(jwtManager));
            _signOutRequests = signOutRequests ?? throw new ArgumentNullException(nameof(signOutRequests));
        }
        /// <summary>
        /// Null as soon as a sign-out has been requested, even while a token is still held.
        /// Operations started during sign-out therefore fail in RequireUserId or EnsureCurrentUser
        /// instead of running as the departing account.
        /// </summary>
        public string? CurrentUserId => _signOutRequests.IsSignOutRequested
            ? null : TokenIdentity.GetUserId(_jwtManager.GetToken()?.AccessToken);
        public async Task<PagedResult<NorbeTo.Core.Projects.Cloud.Contracts.ProjectResponse>> ListAsync(int page, int pageSize, CancellationToken ct, string? folder = null, bool sharedAccessOnly = false)
        {
            // RequireUserId is evaluated once, before the request, and becomes the expected user
            // for that call. The null-forgiving Value assumes a successful result always carries a
            // value.
            var r = await RequestAsync(() => _serverHttpClient.GetProjects(page, pageSize, ct, folder, sharedAccessOnly), RequireUserId(), ct);
            return r.Value!;
        }

        public async Task<IReadOnlyList<NorbeTo.Core.Projects.Cloud.Contracts.ProjectFolderResponse>> ListFoldersAsync(CancellationToken ct)
        {
            var result = await RequestAsync(() => _serverHttpClient.GetProjectFolders(ct), RequireUserId(), ct);
            return result.Value!;
        }
        public async Task<NorbeTo.Core.Projects.Cloud.Contracts.ProjectResponse> RenameAsync(Guid id, string name, string version, CancellationToken ct, string? folder = null)
        {
            // Validation uses the trimmed length, so "  a  " passes and is sent as "a". A name
            // that is only whitespace is rejected.
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 256)
                throw new ArgumentException("Enter a project name between 1 and 256 characters.", nameof(name));
            // A blank folder becomes null rather than an empty string, and only a non-blank folder
            // is length-checked.
            folder = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
            if (folder?.Length > 256) throw new ArgumentException("Enter a folder name of at most 256 characters.", nameof(folder));
            var request = new NorbeTo.Core.Projects.Cloud.Contracts.ProjectRenameRequest(name.Trim(), version, folder);
            var r = await RequestAsync(() => _serverHttpClient.RenameProject(id, request, ct), RequireUserId(), ct);
            return r.Value!;
        }
        /// <summary>
        /// The RequestAsync task is returned directly, so failures, including a missing sign-in,
        /// surface only when the caller awaits it.
        /// </summary>
        public Task DeleteAsync(Guid id, CancellationToken ct) => RequestAsync(() => _serverHttpClient.DeleteProject(id, ct), RequireUserId(), ct);

        public async Task<NorbeTo.Core.Projects.Cloud.Contracts.TokenAccessResponse> CreateTokenAccessAsync(Guid id, CancellationToken ct = default, ProjectRole role = ProjectRole.Edit)
        {
            // The request body carries only the role, which defaults to Edit.
            var result = await RequestAsync(() => _serverHttpClient.CreateProjectTokenAccess(id, new(role), ct), RequireUserId(), ct);
            return result.Value!;
        }

        public async Task<NorbeTo.Core.Projects.Cloud.Contracts.TokenAccessResponse> GrantTokenAccessAsync(Guid id, CancellationToken ct = default, ProjectRole role = ProjectRole.Edit)
        {
            var result = await RequestAsync(() => _serverHttpClient.GrantProjectTokenAccess(id, new(role), ct), RequireUserId(), ct);
            return result.Value!;
        }

        public Task RevokeTokenAccessAsync(Guid id, CancellationToken ct = default) => RequestAsync(() => _serverHttpClient.RevokeProjectTokenAccess(id, ct), RequireUserId(), ct);
        public async Task<ProjectDefinition> SaveAsync(CloudProjectState state, ProjectDefinition project, Guid? coverMediaId, CancellationToken ct)
        {
            // The lock is taken before the try block, so Release runs only when WaitAsync
            // succeeded; cancelling while waiting throws without releasing.
            await state.SaveLock.WaitAsync(ct);
            try
            {
                // Only a project that already exists in the cloud (Id set) can be view-only. A
                // new, unsaved project always passes this check.
                if (state.Id.HasValue && !state.CanEdit) throw new InvalidOperationException("You can only view this project. Use Save as to create your own copy.");
                if (state.NeedsResolution) throw new ProjectApiException(HttpStatusCode.Conflict);
                EnsureCurrentUser(state.UserId);
                var pending = state.PendingSave;
                // An uncertain save of an existing project is checked first. If the server already
                // holds it, the earlier project is returned and the project passed in is not
                // uploaded on this call.
                if (pending?.Request.Id != null)
                {
                    await RecoverUncertainSaveAsync(state, ct);
                    if (state.PendingSave is null) return pending.Project;
                }
                // If a pending snapshot is still present, because recovery found a different hash
                // or because it had no Id, that snapshot is re-uploaded instead of the current
                // project.
                var snapshot = state.PendingSave ?? await CreateSnapshotAsync(state, project, coverMediaId, ct);
                await UploadAsync(state, snapshot, ct);
                return snapshot.Project;
            }
            finally
            {
                state.SaveLock.Release();
            }
        }

        private Task<CloudSaveSnapshot> CreateSnapshotAsync(CloudProjectState state, ProjectDefinition project, Guid? coverMediaId, CancellationToken ct) => Task.Run(() =>
           {
               // The project is serialized and hashed here, and state fields are captured at this
               // moment, so later edits to the state do not change this request.
               var content = JsonSerializer.Serialize(project);
               var hash = ComputeProjectHash(project);
               var payload = Encoding.UTF8.GetBytes(_dataCryptoService.Encrypt(content));
               return new CloudSaveSnapshot(new NorbeTo.Core.Projects.Cloud.Contracts.ProjectSaveRequest(state.Name, payload, hash, state.Id, state.Version, coverMediaId, state.Folder), project);
           }, ct);
        /// <summary>
        /// Covers only nodes, ports and connections, each sorted by Id, so list order and the
        /// project name do not affect the hash. The result is 64 uppercase hex characters from
        /// Convert.ToHexString.
        /// </summary>
        public string ComputeProjectHash(ProjectDefinition project) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
              {
                  Nodes = project.Nodes.OrderBy(node => node.Id),
                  Ports = project.Ports.OrderBy(port => port.Id),
                  Connections = project.Connections.OrderBy(connection => connection.Id)
              })));
        private async Task UploadAsync(CloudProjectState state, CloudSaveSnapshot snapshot, CancellationToken ct)
        {
            // Only transport-type failures record a pending save. A ProjectApiException from a
            // status code propagates and leaves PendingSave as it was.
            try
            {
                var result = await RequestAsync(() => _serverHttpClient.SaveProject(snapshot.Request, ct), state.UserId, ct);
                AcceptSave(state, result.Value!);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // For a first save, state.Id is still null, so the pending request has no Id. The
                // next SaveAsync then skips recovery and sends the same snapshot again.
                state.PendingSave = snapshot with { Request = snapshot.Request with { Id = state.Id } };
                throw new IOException("The save may have reached the server. Reload before replacing the cloud copy.", ex);
            }
        }
        private static void AcceptSave(CloudProjectState state, NorbeTo.Core.Projects.Cloud.Contracts.ProjectSaveResponse result)
        {
            // The server-assigned id and version are stored so that the next save targets this
            // copy and sends the version just received.
            state.Id = result.Id;
            state.Version = result.Version;
            state.FileSha256 = result.FileSha256;
            state.CreatedAt = result.CreatedAt;
            state.PendingSave = null;
        }
        private async Task RecoverUncertainSaveAsync(CloudProjectState state, CancellationToken ct)
        {
            var pending = state.PendingSave!;
            try
            {
                // Fetches the project by the pending Id and treats the save as landed only when
                // the server's FileSha256 equals the hash that was sent. The comparison is an
                // exact, case-sensitive string match.
                var saved = await RequestAsync(() => _serverHttpClient.GetProject(pending.Request.Id!.Value, ct), state.UserId, ct);
                EnsureCurrentUser(state.UserId);
                // On a mismatch nothing changes, so PendingSave stays and SaveAsync uploads the
                // pending snapshot.
                if (saved.Value?.FileSha256 == pending.Request.FileSha256)
                    AcceptSave(state, new NorbeTo.Core.Projects.Cloud.Contracts.ProjectSaveResponse(saved.Value!.Id, saved.Value.CreatedAt, saved.Value.FileSha256, saved.Value.Version));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // Recovery failures are reported separately from upload failures. The pending
                // snapshot is kept for a later retry.
                throw new IOException("The pending save is still uncertain. Check your connection before retrying.", ex);
            }
        }
        public async Task<NorbeTo.Core.Projects.Cloud.Contracts.CloudProjectLoadResult> LoadAsync(Guid id, CancellationToken ct)
        {
            // The user is captured once and checked again after the download, because the file
            // download does not go through RequestAsync.
            var userId = RequireUserId();
            var metadata = (await RequestAsync(() => _serverHttpClient.GetProject(id, ct), userId, ct)).Value!;
            var project = await DownloadProjectAsync(metadata, ct);
            EnsureCurrentUser(userId);
            // The new state is tied to the loading user, so a later SaveAsync from another account
            // fails in EnsureCurrentUser.
            var state = new CloudProjectState(userId, metadata.Name, metadata.Folder)
            {
                Id = metadata.Id,
                Version = metadata.Version,
                FileSha256 = metadata.FileSha256,
                CreatedAt = metadata.CreatedAt,
                Role = metadata.Role
            };
            return new NorbeTo.Core.Projects.Cloud.Contracts.CloudProjectLoadResult(project, state, metadata.CoverUrl);
        }

        public async Task<NorbeTo.Core.Projects.Cloud.Contracts.CloudProjectLoadResult> LoadSharedAsync(string token, CancellationToken ct)
        {
            var userId = RequireUserId();
            var metadata = (await RequestAsync(() => _serverHttpClient.GetSharedProject(token, ct), userId, ct)).Value!;
            var project = await DownloadProjectAsync(metadata, ct);
            EnsureCurrentUser(userId);
            // No state is returned for a shared project, so the result carries no cloud identity
            // to save back to.
            return new NorbeTo.Core.Projects.Cloud.Contracts.CloudProjectLoadResult(project, null, metadata.CoverUrl);
        }

        public async Task<ProjectDefinition> LoadFromUrlAsync(Uri projectUrl, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(projectUrl);
            // Accepts only absolute http or https URLs without user info. For example, a relative
            // path or an ftp address is rejected before any request is made.
            if (!projectUrl.IsAbsoluteUri ||
                projectUrl.Scheme != Uri.UriSchemeHttp && projectUrl.Scheme != Uri.UriSchemeHttps ||
                projectUrl.UserInfo.Length != 0)
            {
                throw new ArgumentException("Project URL must be an absolute HTTP or HTTPS address without user credentials.", nameof(projectUrl));
            }
            ct.ThrowIfCancellationRequested();
            return await Task.Run(async () =>
            {
                using var client = _httpClientFactory.CreateClient();
                // The content must be in the form that DeserializeProject decrypts. This load is
                // not tied to a user and does not pass through RequestAsync.
                var content = await client.GetStringAsync(projectUrl, ct);
                ct.ThrowIfCancellationRequested();
                return DeserializeProject(content);
            }, ct);
        }
        private async Task<ProjectDefinition> DownloadProjectAsync(NorbeTo.Core.Projects.Cloud.Contracts.ProjectResponse metadata, CancellationToken ct)
        {
            var bytes = await DownloadAsync(metadata, ct);
            return await Task.Run(() =>
            {
                var project = DeserializeProject(Encoding.UTF8.GetString(bytes));
                // The server metadata name replaces whatever name is stored inside the file.
                project.Name = metadata.Name;
                return project;
            }, ct);
        }

        private ProjectDefinition DeserializeProject(string content)
        {
            // Leading byte-order-mark characters are stripped before decryption. A JSON null
            // produces InvalidDataException instead of a null project.
            var project = JsonSerializer.Deserialize<ProjectDefinition>(_dataCryptoService.Decrypt(content.TrimStart('\uFEFF')))
                ?? throw new InvalidDataException("The downloaded file does not contain a project.");
            // Every project deserialized here is marked as a cloud project, including ones loaded
            // from an arbitrary URL.
            project.Source = ProjectDefinition.ProjectSource.Cloud;
            return project;
        }

        private async Task<byte[]> DownloadAsync(NorbeTo.Core.Projects.Cloud.Contracts.ProjectResponse project, CancellationToken ct) => await Task.Run(async () =>
        {
            // The server-supplied file URL passes the same absolute, http/https, no-user-info
            // check as LoadFromUrlAsync before it is fetched.
            if (!Uri.TryCreate(project.FileUrl, UriKind.Absolute, out var fileUri) ||
            (fileUri.Scheme != Uri.UriSchemeHttps && fileUri.Scheme != Uri.UriSchemeHttp) ||
            fileUri.UserInfo.Length != 0)
                throw new InvalidDataException("The server returned an invalid project file URL.");
            // The download uses a plain client from the factory and no user scope, unlike the
            // server calls.
            using var client = _httpClientFactory.CreateClient();
            return await client.GetByteArrayAsync(fileUri, ct);
        }, ct);

        private string RequireUserId() => CurrentUserId ?? throw new InvalidOperationException("Sign in to access your cloud projects.");
        private void EnsureCurrentUser(string userId)
        {
            // This also throws when a sign-out is pending, because CurrentUserId is then null.
            // Callers that handle cancellation therefore treat an account switch the same way.
            if (CurrentUserId != userId) throw new OperationCanceledException("The signed-in account changed.");
        }
        /// <summary>
        /// The work runs on a pool thread, and every server call in this class passes through here.
        /// </summary>
        private async Task<T> RequestAsync<T>(Func<Task<T>> request, string expectedUserId, CancellationToken ct) where T : Result => await Task.Run(async () =>
        {
            EnsureCurrentUser(expectedUserId);
            // The user scope lasts only for the request itself and is disposed when this lambda
            // returns.
            using var userScope = AuthorizationHttpHandler.UseUser(expectedUserId);
            var result = await request();
            // The second check discards a result that arrived after the account changed, even a
            // successful one, before it can update any state.
            EnsureCurrentUser(expectedUserId);
            if (!result.Succeeded)
            {
                // A failure with a status code becomes ProjectApiException (a 409 version
                // conflict its ProjectVersionConflictException), carrying any retry delay. A
                // failure without one means the outcome is unknown and becomes IOException.
                if (result.StatusCode is HttpStatusCode.Conflict)
                    throw new ProjectVersionConflictException(result.RetryAfter);
                if (result.StatusCode is { } status)
                    throw new ProjectApiException(status, result.RetryAfter);
                throw new IOException("The cloud request could not be confirmed. Check your connection and try again.");
            }
            return result;
        }, ct);
    }
}
