/*
 * Exposes a PluginsInstallViewModel through the ViewModel dependency property so a parent can
 * supply it by binding; the code-behind only builds the markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeTo.ViewModels.Plugins;

namespace NorbeTo.UserControls;

public partial class PluginsInstallControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(PluginsInstallViewModel), typeof(PluginsInstallControl));

    public PluginsInstallControl()
    {
        InitializeComponent();
    }

    public PluginsInstallViewModel ViewModel
    {
        get => (PluginsInstallViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
