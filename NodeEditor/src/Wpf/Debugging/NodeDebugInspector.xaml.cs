using System.Windows;
using System.Windows.Controls;
using NodeEditor.Enums;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.Wpf.Debugging;

public partial class NodeDebugInspector : UserControl
{
    /// <summary>
    /// The editors are bound in XAML to the window's NodeDebugViewModel.
    /// </summary>
    public NodeDebugInspector()
    {
        InitializeComponent();
    }
}
