/*
 * Callback given the button result, a progress reporter and a cancellation token, returning an
 * interaction result asynchronously.
 */
using NorbeTo.Core.Workspaces;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Services.Abstractions;

public delegate Task<AppMessageBoxInteractionResult> AppMessageBoxInteractionHandler(
    AppMessageBoxResult result,
    IProgress<AppMessageBoxProgress> progress,
    CancellationToken cancellationToken);
