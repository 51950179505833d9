using CommunityToolkit.Mvvm.Messaging;

namespace NorbeTo.Core.Authentication;

/// <summary>
/// One latched notification per account session. After a confirmed authentication
/// rejection the server may have revoked the whole JWT token family, so a stream of
/// concurrent 401 responses must not repeatedly open and dismiss logout windows.
/// </summary>
public sealed class SignOutRequestService
{
    private readonly object _sync = new();
    private volatile bool _isSignOutRequested;
    private volatile bool _hasSignedOut;

    public bool IsSignOutRequested => _isSignOutRequested;

    public bool HasSignedOut => _hasSignedOut;

    public string? Reason { get; private set; }

    /// <summary>
    /// Only the first request per session is kept; later reasons are ignored until Reset.
    /// </summary>
    public void RequestSignOut(string? reason = null)
    {
        lock (_sync)
        {
            if (_isSignOutRequested)
                return;

            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            _isSignOutRequested = true;
        }

        // Sent outside the lock so receivers cannot deadlock by calling back into this service.
        WeakReferenceMessenger.Default.Send(new SignOutRequestedMessage());
    }

    internal void MarkSignedOut() => _hasSignedOut = true;

    internal void Reset()
    {
        lock (_sync)
        {
            _hasSignedOut = false;
            _isSignOutRequested = false;
            Reason = null;
        }
    }
}
