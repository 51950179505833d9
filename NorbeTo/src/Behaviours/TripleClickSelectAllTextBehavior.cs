/*
 * Behaviour that selects all text in a text box on the third left-button click, focusing the box
 * first when focus is elsewhere.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace NorbeTo.Behaviours;

public sealed class TripleClickSelectAllTextBehavior : Behavior<TextBoxBase>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        base.OnDetaching();
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 3)
        {
            return;
        }

        if (sender is UIElement uiElement && !uiElement.IsKeyboardFocusWithin)
        {
            uiElement.Focus();
        }

        AssociatedObject.SelectAll();
        // Marking the press handled keeps the text box's own click handling from replacing the
        // full selection.
        e.Handled = true;
    }
}
