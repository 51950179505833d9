using System.Windows.Controls;

namespace NodeEditor.Wpf.Debugging;

/// <summary>
/// Provides a user control for inspecting the state of an editor for debugging purposes.
/// </summary>
public partial class EditorDebugInspector : UserControl
{
    /// <summary>
    /// Initializes a new instance of the EditorDebugInspector class and sets up the required components for debugging
    /// the editor.
    /// </summary>
    public EditorDebugInspector()
    {
        // Loads the XAML-defined content of the control.
        InitializeComponent();
    }
}
