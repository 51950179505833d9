/*
 * Implements account operations on top of the server HTTP client: password login, Google sign-in,
 * registration, email confirmation, password change and reset, and sign-out. Every server call
 * goes through one of two ExecuteAuthRequest wrappers, which turn any thrown exception into a
 * logged generic failure result. Successful logins, whether by password or by exchanging a Google
 * ID token, pass through OnLoginCallback, which stores the token in the JWT manager and clears the
 * latched sign-out state. Sign-out works the other way round: the token is removed under the
 * refresher's lock, and only then is the sign-out marked as done.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Authentication.Models;
using NorbeTo.Core.ExternalClients.Server;

namespace NorbeTo.Core.Authentication;

public sealed class AuthService : IAuthService
{
    /// <summary>
    /// The openid scope is what makes Google issue an ID token, which the exchange below depends
    /// on.
    /// </summary>
    private static readonly string[] OAuthScopes = ["openid", "email", "profile"];

    private readonly ServerHttpClient _serverHttpClient;
    private readonly ILogger<AuthService> _logger;
    private readonly IJwtManager _jwtManager;
    private readonly IConfiguration _configuration;
    private readonly AccessTokenRefresher _accessTokenRefresher;
    private readonly SignOutRequestService _signOutRequests;

    public AuthService(
        ServerHttpClient serverHttpClient,
        ILogger<AuthService> logger,
        IJwtManager jwtManager,
        IConfiguration configuration,
        AccessTokenRefresher accessTokenRefresher,
        SignOutRequestService signOutRequests)
    {
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _jwtManager = jwtManager ?? throw new ArgumentNullException(nameof(jwtManager));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _accessTokenRefresher = accessTokenRefresher;
        _signOutRequests = signOutRequests;
    }

    /// <summary>
    /// Delegates entirely to the JWT manager and does not attempt a refresh.
    /// </summary>
    public bool IsUserAuthenticated => _jwtManager.HasValidToken();

    public async Task<Result<LoginResult>> Login(string email, string password, bool rememberMe)
    {
        var request = new LoginRequest(email, password, rememberMe);
        return await ExecuteAuthRequest(
            () => _serverHttpClient.Login(request),
            OnLoginCallback,
            "login");
    }

    public async Task<Result<LoginResult>> SignInViaGoogle(CancellationToken cancellationToken = default)
    {
        // Client ID and secret come from the OAuth:Google configuration section; a missing key
        // yields null from the configuration indexer.
        var flow = new GoogleAuthorizationCodeFlow(
            new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets
                {
                    ClientId = _configuration["OAuth:Google:ClientId"],
                    ClientSecret = _configuration["OAuth:Google:ClientSecret"],
                },
                Scopes = OAuthScopes,
            });

        // The installed-app flow opens a browser for consent and receives the authorization code
        // on a local loopback listener before exchanging it for Google tokens.
        var codeReceiver = new LocalServerCodeReceiver();

        var flowResult = await new AuthorizationCodeInstalledApp(flow, codeReceiver).AuthorizeAsync("user", cancellationToken);
        var idToken = flowResult.Token?.IdToken;

        // Only the Google ID token is sent to the server; without one, no server request is made
        // and a failure is returned directly.
        if (string.IsNullOrEmpty(idToken))
        {
            return Result<LoginResult>.Failure("Can't obtain ID token from Google");
        }

        var request = new TokenExchangeRequest
        {
            IdToken = idToken
        };

        return await ExecuteAuthRequest(
            () => _serverHttpClient.ExchangeGoogleToken(request, cancellationToken),
            OnLoginCallback,
            "google code exchange");
    }

    public async Task SignOut()
    {
        // The removal waits on the refresher's lock, so an in-flight refresh finishes before the
        // token is deleted; the sign-out flag is set only afterwards.
        await _accessTokenRefresher.RemoveTokenAsync();
        _signOutRequests.MarkSignedOut();
    }

    public Task<Result<RegisterResponse>> Register(string email, string password, string confirmPassword)
    {
        var request = new RegisterRequest(email, password, confirmPassword);
        return ExecuteAuthRequest(
            () => _serverHttpClient.Register(request),
            result => result,
            "registration");
    }

    public Task<Result> ConfirmEmail(string email, string code)
    {
        var request = new EmailConfirmationRequest(email, code);
        return ExecuteAuthRequest(
            () => _serverHttpClient.ConfirmEmail(request),
            "email confirmation");
    }

    public Task<Result> ResendConfirmationCode(string email, string resendToken)
    {
        var request = new ResendConfirmationCodeRequest(email, resendToken);
        return ExecuteAuthRequest(
            () => _serverHttpClient.ResendConfirmationCode(request),
            "confirmation code resend");
    }

    public Task<Result> ChangePassword(string oldPassword, string newPassword, string confirmPassword)
    {
        var request = new ChangePasswordRequest(oldPassword, newPassword, confirmPassword);
        return ExecuteAuthRequest(
            () => _serverHttpClient.ChangePassword(request),
            "password change");
    }

    public Task<Result> ForgotPassword(string email)
    {
        var request = new ForgotPasswordRequest(email);
        return ExecuteAuthRequest(
            () => _serverHttpClient.ForgotPassword(request),
            "forgot password");
    }

    public Task<Result> ResetPassword(string email, string resetCode, string newPassword)
    {
        var request = new ResetPasswordRequest(email, resetCode, newPassword);
        return ExecuteAuthRequest(
            () => _serverHttpClient.ResetPassword(request),
            "reset password");
    }

    /// <summary>
    /// Only exceptions are converted: a failure Result returned by the operation is still handed to
    /// the callback, so callbacks must check Succeeded themselves.
    /// </summary>
    private async Task<Result<T>> ExecuteAuthRequest<T>(
        Func<Task<Result<T>>> operation,
        Func<Result<T>, Result<T>> successCallback,
        string operationName)
    {
        try
        {
            var response = await operation();
            return successCallback(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error occurred during {OperationName}", operationName);
            // The exception detail stays in the log; callers only get the generic error
            // descriptor.
            return Result<T>.Failure(ErrorDescriptor.GenericError);
        }
    }

    /// <summary>
    /// Variant for operations without a payload: same exception handling, but no callback.
    /// </summary>
    private async Task<Result> ExecuteAuthRequest(
        Func<Task<Result>> operation,
        string operationName)
    {
        try
        {
            return await operation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error occurred during {OperationName}", operationName);
            return Result.Failure(ErrorDescriptor.GenericError);
        }
    }

    private Result<LoginResult> OnLoginCallback(Result<LoginResult> result)
    {
        // Both levels must succeed: the transport Result, and the LoginResult's own flag, because
        // a delivered response can still carry a sign-in error. Only then is AsAuthToken called,
        // since it throws on an unsuccessful result.
        if (result.Succeeded && result.Value.Succeeded)
        {
            _jwtManager.SaveToken(result.Value.AsAuthToken());
            // Cleared after saving, so the new session starts with the sign-out latch reset and
            // the authorization handler stops cancelling requests.
            _signOutRequests.Reset();
        }

        return result;
    }
}
