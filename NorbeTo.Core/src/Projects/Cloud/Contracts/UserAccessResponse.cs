using NorbeTo.Domain.Workspaces;
using System;
using System.Text.Json.Serialization;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

/// <param name="Id">Идентификатор доступа.</param>
/// <param name="ProjectId">Идентификатор проекта.</param>
/// <param name="Email">Адрес электронной почты.</param>
/// <param name="Role">Роль пользователя.</param>
/// <param name="IsAllowed">Статус доступа.</param>
public sealed record UserAccessResponse(
	Guid Id,
	Guid ProjectId,
	string Email,
	[property: JsonConverter(typeof(JsonStringEnumConverter<ProjectRole>))]
	[property: JsonRequired]
	ProjectRole Role,
	bool IsAllowed);
