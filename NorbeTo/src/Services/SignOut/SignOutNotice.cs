/*
 * Observable state shared by the sign-out services and the UI. It holds the autosave path, the
 * current error and whether a save is running. The generated setters also raise notifications for
 * the derived members, which the coordinator mirrors into the status.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.Services.SignOut;

public partial class SignOutNotice : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedProject))]
    [NotifyPropertyChangedFor(nameof(SavedProjectMessage))]
    private string? _savedProjectPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSaving;

    public bool HasSavedProject => !string.IsNullOrWhiteSpace(SavedProjectPath);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Always builds text, even for a null path, so callers check HasSavedProject before using it.
    /// </summary>
    public string? SavedProjectMessage => $"Your project was saved automatically to:\n{SavedProjectPath}";

    public void Clear()
    {
        SavedProjectPath = null;
        ErrorMessage = null;
        IsSaving = false;
    }
}
