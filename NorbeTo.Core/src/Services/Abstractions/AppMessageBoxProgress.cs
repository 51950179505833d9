namespace NorbeTo.Core.Services.Abstractions;

/// <summary>
/// Описывает состояние индикатора длительной операции в диалоге.
/// </summary>
public sealed record AppMessageBoxProgress(
	string Message,
	double? Value = null);
