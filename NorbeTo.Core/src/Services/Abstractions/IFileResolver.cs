/*
 * Resolves an output file URL into a ResolvedFile, optionally with a blurred thumbnail. It copies
 * local files into output by media kind, ensures a generated output file from prompt, engine and
 * attempt id, and checks the cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Models;
using NorbeTo.Domain;

namespace NorbeTo.Core.Services.Abstractions;

public interface IFileResolver
{
    Task<ResolvedFile> ResolveAsync(
        string outputFileUrl,
        MediaKind mediaKind,
        bool tryCreateBlurredThumbnail = false,
        CancellationToken cancellationToken = default);

    string CopyToOutput(string localPath, MediaKind mediaKind, string outputFileName);

    string EnsureGeneratedOutputFile(
        string localPath,
        MediaKind mediaKind,
        string prompt,
        string? engineName,
        Guid inferenceAttemptId);

    bool ExistsInCache(string source);
}
