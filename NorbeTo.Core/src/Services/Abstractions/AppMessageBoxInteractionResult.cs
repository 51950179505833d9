namespace NorbeTo.Core.Services.Abstractions;

/// <summary>
/// Описывает результат обработки нажатия кнопки диалога.
/// </summary>
public sealed record AppMessageBoxInteractionResult(bool CloseDialog, AppMessageBoxOptions? NextOptions = null)
{
	/// <summary>
	/// Закрывает диалог стандартным результатом кнопки.
	/// </summary>
	/// <returns>Результат закрытия диалога.</returns>
	public static AppMessageBoxInteractionResult Close()
	{
		// Leaves NextOptions null, so the dialog closes with the pressed button's standard result
		// and offers no follow-up content.
		return new AppMessageBoxInteractionResult(CloseDialog: true);
	}

	/// <summary>
	/// Обновляет содержимое диалога без закрытия окна.
	/// </summary>
	/// <param name="options">Новые параметры диалога.</param>
	/// <returns>Результат обновления диалога.</returns>
	public static AppMessageBoxInteractionResult Continue(AppMessageBoxOptions options)
	{
		// Keeps the window open and swaps in the given options, letting one dialog step through
		// several states.
		return new AppMessageBoxInteractionResult(CloseDialog: false, NextOptions: options);
	}
}
