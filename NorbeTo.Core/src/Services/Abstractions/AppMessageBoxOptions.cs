namespace NorbeTo.Core.Services.Abstractions;

/// <summary>
/// Описывает диалоговое окно, показываемое клиентскими сервисами.
/// </summary>
public sealed record AppMessageBoxOptions(
	string Title,
	string Message,
	string PrimaryButtonText = "OK",
	string? SecondaryButtonText = null,
	string? CloseButtonText = "Cancel",
	AppMessageBoxButtonStyle PrimaryButtonStyle = AppMessageBoxButtonStyle.Accent,
	AppMessageBoxButtonStyle SecondaryButtonStyle = AppMessageBoxButtonStyle.Standard,
	AppMessageBoxButtonStyle CloseButtonStyle = AppMessageBoxButtonStyle.Standard,
	AppMessageBoxResult CloseButtonResult = AppMessageBoxResult.Close,
	string? AdditionalButtonText = null,
	AppMessageBoxButtonStyle AdditionalButtonStyle = AppMessageBoxButtonStyle.Standard);
