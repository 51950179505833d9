/*
 * Exposes a bindable command that finds the first EditorControl at or under the given element and
 * opens a debug window for it. A null target, or no editor found, does nothing.
 */
using CommunityToolkit.Mvvm.Input;
using NodeEditor.UserControls;
using NorbeTo.Views.Windows;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeTo.Debugging;

public static class EditorDebugCommands
{
    public static ICommand Open { get; } = new RelayCommand<DependencyObject>(target =>
    {
        if (target is null) return;

        var editor = FindEditor(target);

        if (editor is null) return;

        DebugEditorWindow.ShowFor(editor);
    });

    /// <summary>
    /// Searches depth-first through visual children in child order, so when there are several
    /// editors only the first is opened.
    /// </summary>
    private static EditorControl? FindEditor(DependencyObject target)
    {
        if (target is EditorControl editor) return editor;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(target); i++)
        {
            var child = VisualTreeHelper.GetChild(target, i);
            var result = FindEditor(child);

            if (result is not null) return result;
        }

        return null;
    }
}
