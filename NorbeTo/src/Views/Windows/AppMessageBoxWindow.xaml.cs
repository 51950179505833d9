using System.ComponentModel;
using System.Windows;
using NorbeTo.Core.Services.Abstractions;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

/// <summary>
/// The app's modal message box (AppMessageBoxService): a title, a message and up to four buttons.
/// Without an interaction handler a button closes the box with its result; with one, the handler
/// runs while the box shows its progress, then closes the box or shows the next options.
/// </summary>
public partial class AppMessageBoxWindow : FluentWindow
{
    private readonly AppMessageBoxInteractionHandler? _interactionHandler;
    private readonly CancellationTokenSource _interactionCancellation;
    private AppMessageBoxOptions _options;
    private bool _isInteracting;
    private bool _closeRequested;

    public AppMessageBoxWindow(
        AppMessageBoxOptions options,
        AppMessageBoxInteractionHandler? interactionHandler,
        CancellationToken cancellationToken)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _interactionHandler = interactionHandler;
        _interactionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        InitializeComponent();
        Apply(options);
        Closed += (_, _) => _interactionCancellation.Dispose();
    }

    /// <summary>
    /// The button that closed the box; the close button's result when it was closed otherwise.
    /// </summary>
    public AppMessageBoxResult Result { get; private set; }

    /// <summary>
    /// What the interaction handler threw, if it did; the service rethrows it.
    /// </summary>
    public Exception? InteractionException { get; private set; }

    /// <summary>
    /// Closes the box (a running interaction is cancelled first).
    /// </summary>
    public void RequestClose()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RequestClose);
            return;
        }

        _closeRequested = true;
        Result = _options.CloseButtonResult;
        if (_isInteracting)
        {
            _interactionCancellation.Cancel();
            return;
        }

        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing from the title bar while the handler runs cancels it; the box closes once the
        // handler has returned.
        if (_isInteracting)
        {
            e.Cancel = true;
            _closeRequested = true;
            Result = _options.CloseButtonResult;
            _interactionCancellation.Cancel();
        }
        else if (!_closeRequested)
        {
            Result = _options.CloseButtonResult;
        }

        base.OnClosing(e);
    }

    private void Apply(AppMessageBoxOptions options)
    {
        _options = options;
        Title = options.Title;
        TitleText.Text = options.Title;
        MessageText.Text = options.Message;
        SetButton(PrimaryButton, options.PrimaryButtonText, options.PrimaryButtonStyle, AppMessageBoxResult.Primary);
        SetButton(SecondaryButton, options.SecondaryButtonText, options.SecondaryButtonStyle, AppMessageBoxResult.Secondary);
        SetButton(AdditionalButton, options.AdditionalButtonText, options.AdditionalButtonStyle, AppMessageBoxResult.Additional);
        SetButton(CloseButton, options.CloseButtonText, options.CloseButtonStyle, options.CloseButtonResult);
    }

    private static void SetButton(Wpf.Ui.Controls.Button button, string? text, AppMessageBoxButtonStyle style, AppMessageBoxResult result)
    {
        button.Content = text;
        button.Tag = result;
        button.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        button.Appearance = style switch
        {
            AppMessageBoxButtonStyle.Accent => ControlAppearance.Primary,
            AppMessageBoxButtonStyle.Information => ControlAppearance.Info,
            AppMessageBoxButtonStyle.Caution => ControlAppearance.Caution,
            AppMessageBoxButtonStyle.Danger => ControlAppearance.Danger,
            _ => ControlAppearance.Secondary,
        };
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        if (_isInteracting || sender is not FrameworkElement { Tag: AppMessageBoxResult result })
            return;

        Result = result;
        if (_interactionHandler is null)
        {
            _closeRequested = true;
            Close();
            return;
        }

        _isInteracting = true;
        ButtonsPanel.IsEnabled = false;
        AppMessageBoxInteractionResult? interaction = null;
        try
        {
            var progress = new Progress<AppMessageBoxProgress>(ShowProgress);
            interaction = await _interactionHandler(result, progress, _interactionCancellation.Token);
        }
        catch (OperationCanceledException) when (_interactionCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            InteractionException = exception;
        }
        finally
        {
            _isInteracting = false;
            ButtonsPanel.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }

        if (_closeRequested || InteractionException is not null || interaction is null || interaction.CloseDialog || interaction.NextOptions is null)
        {
            _closeRequested = true;
            Close();
            return;
        }

        Apply(interaction.NextOptions);
    }

    private void ShowProgress(AppMessageBoxProgress progress)
    {
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = progress.Message;
        ProgressBar.IsIndeterminate = progress.Value is null;
        ProgressBar.Value = progress.Value ?? 0;
    }
}
