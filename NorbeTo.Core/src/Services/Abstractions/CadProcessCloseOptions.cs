using System;

namespace NorbeTo.Core.Services.Abstractions;

/// <summary>
/// Описывает параметры закрытия процесса SolidWorks или КОМПАС-3D.
/// </summary>
public sealed record CadProcessCloseOptions(
	string Title,
	string ProcessName,
	string DisplayName,
	string InitialMessage,
	string ForceCloseMessage,
	TimeSpan? CloseTimeout = null);
