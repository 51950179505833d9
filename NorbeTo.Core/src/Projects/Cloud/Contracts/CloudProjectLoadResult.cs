/*
 * Pairs a loaded project definition with optional cloud state and a cover URL.
 */
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

public sealed record CloudProjectLoadResult(
    ProjectDefinition Project,
    CloudProjectState? State,
    string CoverUrl);
