// Stand-in for WPF-UI 4.x (not served here): the enums the app's code uses.
namespace Wpf.Ui.Controls;

/// <summary>The colour scheme of a button, snackbar or dialog button.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
    Success,
    Caution,
    Danger,
    Transparent
}

public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error
}

public enum ContentDialogButton
{
    Primary,
    Secondary,
    Close
}

public enum ContentDialogResult
{
    None,
    Primary,
    Secondary
}

public enum MessageBoxResult
{
    None,
    Primary
}

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);
