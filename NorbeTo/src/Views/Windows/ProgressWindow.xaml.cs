using System;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core;
using NorbeTo.ViewModels;

namespace NorbeTo.Views.Windows;

public partial class ProgressWindow : Wpf.Ui.Controls.FluentWindow, IAppWindow
{
    /// <summary>
    /// Gets ViewModel instance.
    /// </summary>
    [ViewModel]
    public ProgressWindowViewModel ViewModel { get; }

    /// <summary>
    /// Handles the actual scope of this window determined by IWindowService.
    /// </summary>
    public IServiceScope? ServiceScope { get; set; }

    /// <summary>
    /// Creates a new instance of <see cref="ProgressWindow"/>.
    /// </summary>
    /// <param name="viewModel"><see cref="ProgressWindowViewModel"/> injected by IoC.</param>
    public ProgressWindow(ProgressWindowViewModel viewModel)
    {
        // Throws at once on a null view model, so the bindings below never start against a missing
        // context.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // The data context is set before InitializeComponent so bindings in the XAML resolve
        // against this view model on first load.
        DataContext = ViewModel;
        InitializeComponent();
    }

    /// <inheritdoc/>
    public void CloseWindow() => Close();
}
