using NorbeTo.Domain.Workspaces;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

/// <param name="Email">Адрес электронной почты.</param>
/// <param name="Role">Роль пользователя.</param>
public sealed record UserAccessRequest(string Email, ProjectRole Role);
