using System;
using Microsoft.Extensions.Logging;

namespace NorbeTo.Core.Logging;

// Represents one validated client log awaiting upload.
internal sealed record ServerLogEntry(
    string UserId,
    LogLevel Level,
    string Message,
    DateTimeOffset CreatedAt);
