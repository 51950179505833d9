/*
 * Turns WPF mouse and key event arguments into small painter-owned value types. These carry
 * position, button states, modifiers and the original source.
 */
using System.Windows;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Input;

internal readonly record struct PainterPointerEvent(
    Point Position,
    MouseButton? ChangedButton,
    MouseButtonState LeftButton,
    MouseButtonState RightButton,
    object? OriginalSource);

internal static class WpfInputAdapter
{
    public static PainterPointerEvent ToPointerEvent(MouseEventArgs e, IInputElement relativeTo)
    {
        var position = e.GetPosition(relativeTo);
        // Only button events carry a changed button; plain moves leave it null.
        MouseButton? changedButton = e is MouseButtonEventArgs buttonEventArgs
            ? buttonEventArgs.ChangedButton
            : null;

        return new PainterPointerEvent(
            position,
            changedButton,
            e.LeftButton,
            e.RightButton,
            e.OriginalSource);
    }

    /// <summary>
    /// Modifiers are read from the global keyboard state when the event is converted, not from the
    /// event arguments.
    /// </summary>
    public static PainterKeyboardEvent ToKeyboardEvent(KeyEventArgs e)
        => new PainterKeyboardEvent(e.Key, Keyboard.Modifiers, e.OriginalSource);
}
