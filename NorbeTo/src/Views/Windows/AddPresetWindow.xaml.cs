using System.Windows;
using System.Windows.Input;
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

        ViewModel.PromptParameterInsertionRequested += InsertPromptParameter;
    }

    /// <summary>
    /// Opens the parameter editor through the command in the button's Tag, for the caret's place
    /// in the prompt.
    /// </summary>
    private void InsertParameter_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is ICommand command)
            command.Execute(PromptBox.CaretIndex);
    }

    /// <summary>
    /// Puts the confirmed parameter into the prompt at the index the editor was opened for and
    /// leaves the caret after it.
    /// </summary>
    private void InsertPromptParameter(string parameter, int insertionIndex)
    {
        var prompt = ViewModel.Prompt ?? string.Empty;
        var index = Math.Clamp(insertionIndex, 0, prompt.Length);
        ViewModel.Prompt = prompt.Insert(index, parameter);

        PromptBox.Focus();
        PromptBox.CaretIndex = index + parameter.Length;
    }
}
