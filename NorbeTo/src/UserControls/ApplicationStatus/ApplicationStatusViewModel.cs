/*
 * Holds observable state for a status panel: a title, message and icon, plus optional countdown,
 * success, error and action parts. Each optional part has a derived Has flag that is re-raised
 * whenever its source field changes. Show clears every optional part and then makes the panel
 * visible, so callers set any extras after calling it.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.ApplicationStatus;

public partial class ApplicationStatusViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private SymbolRegular _icon = SymbolRegular.Info24;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCountdown))]
    private int? _countdown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuccess))]
    private string? _successMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _actionText;

    /// <summary>
    /// HasAction depends only on ActionCommand, so ActionText without a command does not count as
    /// an action.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAction))]
    private ICommand? _actionCommand;

    public bool HasCountdown => Countdown.HasValue;

    public bool HasSuccess => !string.IsNullOrWhiteSpace(SuccessMessage);

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasAction => ActionCommand is not null;

    public void Show(string title, string message, SymbolRegular icon)
    {
        Title = title;
        Message = message;
        Icon = icon;
        // Optional parts are cleared before IsVisible is set, so values left from an earlier
        // status never appear under the new title.
        Countdown = null;
        SuccessMessage = null;
        ErrorMessage = null;
        ActionText = null;
        ActionCommand = null;
        IsVisible = true;
    }
}
