using System;

namespace NorbeTo.Core.Projects.Cloud.Contracts;

/// <param name="Id">Идентификатор версии.</param>
/// <param name="CreatedAt">Дата создания версии.</param>
/// <param name="FileSha256">Контрольная сумма файла.</param>
/// <param name="Version">Номер версии.</param>
public sealed record ProjectSaveResponse(Guid Id, DateTime CreatedAt, string FileSha256, string Version);
