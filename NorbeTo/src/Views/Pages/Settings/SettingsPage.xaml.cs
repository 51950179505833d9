using NorbeTo.ViewModels.Settings;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Settings;

/// <summary>
/// The app's settings: preferences, updates, plug-ins, startup window and links.
/// </summary>
public partial class SettingsPage : INavigableView<SettingsViewModel>
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public SettingsViewModel ViewModel { get; }
}
