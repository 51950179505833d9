using NorbeTo.Domain.Workspaces;
using System;
using System.Text.Json.Serialization;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

/// <param name="Id">Идентификатор доступа.</param>
/// <param name="ProjectId">Идентификатор проекта.</param>
/// <param name="Token">Токен доступа.</param>
/// <param name="Role">Роль пользователя.</param>
/// <param name="IsAllowed">Статус доступа.</param>
public sealed record TokenAccessResponse(
	Guid Id,
	Guid ProjectId,
	string Token,
	[property: JsonConverter(typeof(JsonStringEnumConverter<ProjectRole>))]
	[property: JsonRequired]
	ProjectRole Role,
	bool IsAllowed);
