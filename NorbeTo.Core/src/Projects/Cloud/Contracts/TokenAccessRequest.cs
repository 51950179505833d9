using NorbeTo.Domain.Workspaces;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

/// <param name="Role">Роль пользователя.</param>
public sealed record TokenAccessRequest(ProjectRole Role);
