/*
 * Code-behind for the port editor control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace NodeEditor.Wpf.Debugging;

public partial class PortDebugEditor : UserControl
{
    public PortDebugEditor()
    {
        InitializeComponent();
    }
}
