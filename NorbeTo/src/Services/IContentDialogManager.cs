using NorbeTo.Core.Workspaces;
using Wpf.Ui.Controls;

namespace NorbeTo.Services;

/// <summary>
/// Selects which dialog layout ShowAsync presents.
/// </summary>
public enum DialogKey
{
    UnsavedChanges,
    UnsavedDrawings,
    LoadWorkflowPrompt,
    OpenOrMergeProject,
    InfoWithImage,
    InfoWithIcon,
    InfoWithIconCloseButton,
    InfoWithIconOneButton,
    TextInfo,
    TextInput,
    SingleSelection,
    ProjectSaveDestination,
    ConfirmationWithIcon,
    ConfirmationWithBullets,
    CloudProjectChanged
}

/// <summary>
/// Manages the state and visibility of a single <see cref="Wpf.Ui.Controls.ContentDialog"/> instance.
/// Ensures that only one content dialog is open at any given time and provides specialized
/// methods for common dialog interactions like confirmation, information display, and text input.
/// </summary>
public interface IContentDialogManager
{
    /// <summary>
    /// Displays a content dialog or confirmation flow with the specified title and message.
    /// Only one dialog instance can be shown at a time.
    /// </summary>
    Task<ContentDialogResult> ShowAsync(
        DialogKey key,
        object? data = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks before loading a workflow of the given item count; null is a third outcome next to true
    /// and false.
    /// </summary>
    Task<bool?> ConfirmLoadWorkflowAsync(
        int itemsCount,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// When oneButton is true the dialog shows a single button.
    /// </summary>
    Task ShowInfoIconAsync(
        string title,
        string message,
        SymbolRegular symbol = SymbolRegular.Info16,
        bool oneButton = false,
        CancellationToken cancellationToken = default);

    Task ShowInfoIconCloseAsync(
        string title,
        string message,
        SymbolRegular symbol = SymbolRegular.Info16,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The image is given as a pack URI string.
    /// </summary>
    Task ShowInfoImageAsync(
        string title,
        string message,
        string packUriImage,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Displays a dialog containing a <see cref="System.Windows.Controls.TextBox"/> for user input.
    /// </summary>
    /// <returns>The user's input text, or <c>null</c> if the dialog was canceled or skipped.</returns>
    Task<string?> ShowTextInputAsync(
        string title,
        string message,
        string defaultValue = "",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null means no destination was chosen.
    /// </summary>
    Task<ProjectDefinition.ProjectSource?> ShowProjectSaveDestinationAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the chosen option, or null when nothing was selected.
    /// </summary>
    Task<string?> ShowSingleSelectionAsync(
        string title,
        string message,
        IReadOnlyList<ContentDialogManager.SingleSelectionOption> options,
        string primaryButtonText = "Select",
        CancellationToken cancellationToken = default);
}
