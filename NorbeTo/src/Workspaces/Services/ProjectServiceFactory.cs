/*
 * Resolves the project service for a save destination from the dependency injection container,
 * returning the local or cloud implementation chosen by the project's source.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Workspaces;
using System;

namespace NorbeTo.Workspaces.Services;

public sealed class ProjectServiceFactory : IProjectServiceFactory
{
    private readonly IServiceProvider _services;

    public ProjectServiceFactory(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Any source other than Local or Cloud throws, and GetRequiredService throws when the matching
    /// interface has no registration, so this never returns null.
    /// </summary>
    public IProjectService Get(ProjectDefinition.ProjectSource source) => source switch
    {
        ProjectDefinition.ProjectSource.Local => _services.GetRequiredService<IProjectLocalService>(),
        ProjectDefinition.ProjectSource.Cloud => _services.GetRequiredService<IProjectCloudService>(),
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, "Unknown project source.")
    };
}
