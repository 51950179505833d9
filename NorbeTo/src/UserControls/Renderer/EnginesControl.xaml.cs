using System.Windows;
using System.Windows.Controls;

namespace NorbeTo.UserControls.Renderer;

/// <summary>
/// Hosts the options panel for the local render engines.
/// </summary>
public partial class EnginesControl : UserControl
{
    /// <summary>
    /// Loads the engine control XAML defined in EnginesControl.xaml.
    /// </summary>
    public EnginesControl()
    {
        // Builds the OptionsPanel named RenderOptionsPanel; it stays null until this call has run.
        InitializeComponent();
    }
}
