using System.Windows;
using System.Windows.Controls;
using NodeEditor.Enums;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.Wpf.Debugging;

public partial class NodeDebugInspector : UserControl
{
    /// <summary>
    /// The editors are declared in XAML; no field values are loaded into them here.
    /// </summary>
    public NodeDebugInspector()
    {
        InitializeComponent();
    }
}
