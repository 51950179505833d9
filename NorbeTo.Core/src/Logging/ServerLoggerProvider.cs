using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorbeTo.Core.Authentication.Abstractions;

namespace NorbeTo.Core.Logging;

/// <summary>
/// Puts the app's log entries into ServerLogQueue for upload: only while server logging is
/// enabled, at or above its minimum level, outside the excluded categories, for a signed-in user,
/// and never while ServerLogContext suppresses capture (the upload's own logging).
/// </summary>
internal sealed class ServerLoggerProvider(
    ServerLogQueue queue,
    IOptionsMonitor<ServerLoggingOptions> options,
    IJwtManager jwtManager,
    TimeProvider timeProvider) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ServerLogger(this, categoryName);

    /// <summary>
    /// The app is shutting down: the queue takes no more entries and its reader ends.
    /// </summary>
    public void Dispose() => queue.Complete();

    private bool IsEnabled(string category, LogLevel level)
    {
        var settings = options.CurrentValue;
        return settings.Enabled &&
            level != LogLevel.None &&
            level >= settings.MinimumLevel &&
            !ServerLogContext.IsSuppressed &&
            !settings.ExcludedCategories.Any(excluded => category.StartsWith(excluded, StringComparison.Ordinal));
    }

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        // Reading the token may log; that must not come back here.
        string? userId;
        using (ServerLogContext.Suppress())
            userId = ServerLogContext.GetUserId(jwtManager.GetToken()?.AccessToken);

        // Without a signed-in user there is nobody to upload the entry for.
        if (userId is null)
            return;

        var text = exception is null ? $"[{category}] {message}" : $"[{category}] {message}{System.Environment.NewLine}{exception}";
        queue.TryWrite(new ServerLogEntry(userId, level, text, timeProvider.GetUtcNow()));
    }

    private sealed class ServerLogger(ServerLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => provider.IsEnabled(category, logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
