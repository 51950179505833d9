using NorbeTo.Core;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Presets;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

/// <summary>
/// Creates or edits a prompt preset (title, description, prompt, thumbnail) through
/// AddPresetViewModel, which saves it on the server.
/// </summary>
public partial class AddPresetWindow : FluentWindow, IAppWindow
{
    [ViewModel]
    public AddPresetViewModel ViewModel { get; }

    public Microsoft.Extensions.DependencyInjection.IServiceScope? ServiceScope { get; set; }

    public AddPresetWindow(AddPresetViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = ViewModel;
        InitializeComponent();
    }
}
