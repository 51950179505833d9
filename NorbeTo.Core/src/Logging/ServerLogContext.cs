using NorbeTo.Core.Authentication;

namespace NorbeTo.Core.Logging;

/// <summary>
/// Keeps the log upload from logging itself: while a scope from Suppress is open on the current
/// async flow, IsSuppressed is true and no entry is queued for the server.
/// </summary>
public static class ServerLogContext
{
    private static readonly AsyncLocal<int> SuppressionDepth = new();

    public static bool IsSuppressed => SuppressionDepth.Value > 0;

    public static IDisposable Suppress()
    {
        SuppressionDepth.Value++;
        return new Scope();
    }

    /// <summary>
    /// The user id (JWT subject) of an access token; null for a missing or unreadable token.
    /// </summary>
    public static string? GetUserId(string? accessToken) => TokenIdentity.GetUserId(accessToken);

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            SuppressionDepth.Value--;
        }
    }
}
