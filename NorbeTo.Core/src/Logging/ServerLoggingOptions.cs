using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;

namespace NorbeTo.Core.Logging;

/// <summary>
/// Settings of the upload of client logs to the server (configuration section "ServerLogging").
/// </summary>
public sealed class ServerLoggingOptions
{
    public const string SectionName = "ServerLogging";

    public bool Enabled { get; set; }

    /// <summary>
    /// Entries below this level are not sent.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Warning;

    /// <summary>
    /// Entries waiting to be sent; when full, the oldest is dropped.
    /// </summary>
    [Range(1, 100_000)]
    public int QueueCapacity { get; set; } = 500;

    [Range(1, 100)]
    public int MaxSendAttempts { get; set; } = 3;

    /// <summary>
    /// Entries older than this are dropped instead of sent.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int MaxEntryAgeSeconds { get; set; } = 3600;

    [Range(0, int.MaxValue)]
    public int SendIntervalSeconds { get; set; } = 1;

    [Range(0, int.MaxValue)]
    public int FailureBackoffSeconds { get; set; } = 30;

    [Required(AllowEmptyStrings = false)]
    [StringLength(100)]
    public string AppName { get; set; } = "NorbeTo";

    /// <summary>
    /// Log categories (prefixes) never sent to the server.
    /// </summary>
    public List<string> ExcludedCategories { get; set; } = [];
}
