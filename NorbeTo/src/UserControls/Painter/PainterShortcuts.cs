/*
 * Wires the painter's keyboard shortcuts. A routed command for the move tool is bound on the
 * painter, and each target element gets Control key bindings for undo, redo and paste plus
 * bare-letter keys in its preview handler. Bare letters are ignored while any modifier is held or
 * focus sits inside a text box, so typing there is unaffected. HandlePreviewKeyDown is a separate
 * entry point that routes Control+E, Control+D and Space to actions supplied in
 * PainterShortcutContext.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter;

internal static class PainterShortcuts
{
    public static readonly RoutedUICommand MoveToolCommand = new("Move tool", nameof(MoveToolCommand), typeof(PainterShortcuts));

    public static void Register(PainterView painter, params UIElement[] targets)
    {
        painter.CommandBindings.Add(new CommandBinding(MoveToolCommand,
            (_, e) =>
            {
                painter.ActivateMoveTool();
                e.Handled = true;
            },
            (_, e) =>
            {
                // The move command can only execute while both the toolbar and the move toolbar
                // are shown.
                e.CanExecute = painter.ShowToolbar && painter.ShowMoveToolbar;
                e.Handled = true;
            }));

        foreach (var target in targets)
        {
            // Undo, redo and paste are mapped to Control with E, D and A rather than the usual
            // letters.
            target.InputBindings.Add(new KeyBinding(ApplicationCommands.Undo, Key.E, ModifierKeys.Control));
            target.InputBindings.Add(new KeyBinding(ApplicationCommands.Redo, Key.D, ModifierKeys.Control));
            target.InputBindings.Add(new KeyBinding(ApplicationCommands.Paste, Key.A, ModifierKeys.Control));
            target.PreviewKeyDown += (_, e) =>
            {
                // Any modifier, including Shift alone, disables the single-letter shortcuts.
                if (Keyboard.Modifiers != ModifierKeys.None)
                    return;

                if (IsTextInputFocused())
                    return;

                if (e.Key == Key.A)
                {
                    painter.ActivateMoveTool();
                    e.Handled = true;
                }
                else if (e.Key == Key.C)
                {
                    // Marked handled only when the toggle reports that it acted; otherwise the C
                    // key keeps routing.
                    e.Handled = painter.ToggleSoftBrushMaskColor();
                }
            };
        }
    }

    public static void HandlePreviewKeyDown(KeyEventArgs e, PainterShortcutContext context)
    {
        // Requires Control alone, so Control+Shift+E falls through to the Space check and stays
        // unhandled.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (e.Key == Key.E)
            {
                context.Undo();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.D)
            {
                context.Redo();
                e.Handled = true;
                return;
            }
        }

        // Space is consumed only when an image was actually deleted.
        if (e.Key == Key.Space && context.DeleteSelectedImage())
        {
            e.Handled = true;
        }
    }

    private static bool IsTextInputFocused()
    {
        // Walks up the visual tree from the focused element, so focus on an inner part of a text
        // box's template also counts.
        for (var element = Keyboard.FocusedElement as DependencyObject; element is not null; element = System.Windows.Media.VisualTreeHelper.GetParent(element))
        {
            if (element is System.Windows.Controls.TextBox or System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox)
                return true;
        }

        return false;
    }
}

internal sealed record PainterShortcutContext(
    Action Undo,
    Action Redo,
    Func<bool> DeleteSelectedImage);
