/*
 * Keeps at most one debug window per editor control. ShowFor brings an existing window for that
 * editor back to the front, or creates a new one owned by the editor's host window. Each window
 * closes itself when its editor is unloaded.
 */
using NodeEditor.Wpf.Debugging;
using NodeEditor.UserControls;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;


/// <summary>
/// Interaction logic for DebugEditorWindow.xaml
/// </summary>
public partial class DebugEditorWindow
{
    private readonly EditorControl _editor;

    /// <summary>
    /// Private, so windows are created only through ShowFor, which enforces one window per editor.
    /// </summary>
    private DebugEditorWindow(EditorControl editor)
    {
        _editor = editor;
        DataContext = EditorDebugViewModel.ForEditor(editor);
        InitializeComponent();
        editor.Unloaded += Editor_Unloaded;
        // Unhooking on close stops the editor's Unloaded event from calling Close on a window that
        // is already gone, and drops the editor's reference to it.
        Closed += (_, _) => editor.Unloaded -= Editor_Unloaded;
    }

    public static void ShowFor(EditorControl editor)
    {
        // The match is by reference on the stored editor, so two different editors each get their
        // own window.
        var open = Application.Current.Windows.OfType<DebugEditorWindow>()
            .FirstOrDefault(window => window._editor == editor);

        if (open is not null)
        {
            // Activate alone does not restore a minimized window, so the state is reset first.
            if (open.WindowState == WindowState.Minimized)
                open.WindowState = WindowState.Normal;

            open.Activate();
            return;
        }

        // GetWindow returns null when the editor is not hosted in a window, and the debug window
        // then opens without an owner.
        new DebugEditorWindow(editor) { Owner = Window.GetWindow(editor) }.Show();
    }

    private void Editor_Unloaded(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
