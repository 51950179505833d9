/*
 * Which message box button was chosen, and the styles a button may take.
 */
namespace NorbeTo.Core.Services.Abstractions;

public enum AppMessageBoxResult
{
    Primary,
    Secondary,
    Close,
    Tertiary,
    Additional
}

public enum AppMessageBoxButtonStyle
{
    Standard,
    Accent,
    Information,
    Caution,
    Danger
}
