/*
 * Backs a contact form in which a category, title and description feed a Send command. Send builds
 * a ContactTicketRequest with the client version, OS info and up to five attached image paths,
 * then posts it through the server client. Send is enabled only while no request is running and
 * all three form fields are filled, and the generated change hooks re-check this after each edit.
 * A successful send clears the form, while failures, cancellation and exceptions are reported
 * through snackbars and LastResult. Other commands copy the contact emails, open the community
 * link, and open a help window only for customers whose subscription is valid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Services;
using NorbeTo.Core.Support;
using NorbeTo.Core.Support.Contracts;
using NorbeTo.Core.SystemInfo;
using NorbeTo.Services;
using NorbeTo.Views.Windows;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Contact;

public partial class ContactViewModel : ViewModelBase
{
    /// <summary>
    /// Caps the number of attachments: AddFiles stops adding at this count, and the status text
    /// shows it as the denominator.
    /// </summary>
    private const int MaxFiles = 5;

    private readonly ServerHttpClient _serverHttpClient;
    private readonly ISnackbarService _snackbarService;
    private readonly ApplicationUpdateManager _applicationUpdateManager;
    private readonly IOsInfoService _osInfoService;
    private readonly IWindowService _windowService;
    private readonly SharedViewModel _sharedViewModel;
    private readonly IContentDialogManager _dialogManager;

    /// <summary>
    /// Read from the shared view model on every access, so it always reflects the customer that
    /// object currently holds.
    /// </summary>
    public Core.Payments.Customers.CustomerDto? Customer => _sharedViewModel.Customer;
    #region Fields

    // ── Form Fields ──

    [ObservableProperty]
    private TicketCategory? _selectedTopic;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private string _clientVersion;

    [ObservableProperty]
    private string _clientName;

    [ObservableProperty]
    private string _osInfo;

    // ── State ──

    [ObservableProperty]
    private bool _isSending;

    /// <summary>
    /// Status text: the file count summary, "OK", the server error, "Cancelled" or an exception
    /// message; Send resets it to null at the start.
    /// </summary>
    [ObservableProperty]
    private string? _lastResult;


    // ── Contact Info ──

    [ObservableProperty]
    private string _supportEmail = "support@vendor.example";

    [ObservableProperty]
    private string _collaborationEmail = "office@vendor.example";

    [ObservableProperty]
    private string _communityUrl = "https://vendor.example/discord";
    #endregion
    #region Consts

    /// <summary>
    /// Holds one entry per TicketCategory value, ordered by underlying value as Enum.GetValues
    /// returns them.
    /// </summary>
    public IReadOnlyList<TicketCategory> Category { get; } =
        Enum.GetValues<TicketCategory>().ToList();

    /// <summary>
    /// Attached paths, which AddFiles keeps free of duplicates and at most MaxFiles long.
    /// </summary>
    public ObservableCollection<string> Files { get; } = [];

    #endregion
    #region Constructor 

    /// <summary>
    /// Every dependency is required, and a null argument throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    public ContactViewModel(
        SharedViewModel sharedViewModel,
        IContentDialogManager dialogManager,
        ServerHttpClient serverHttpClient,
        ISnackbarService snackbarService,
        ApplicationUpdateManager applicationUpdateManager,
        IWindowService windowService,
        IOsInfoService osInfoService)
    {
        _sharedViewModel = sharedViewModel ?? throw new ArgumentNullException(nameof(sharedViewModel));
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _applicationUpdateManager = applicationUpdateManager ?? throw new ArgumentNullException(nameof(applicationUpdateManager));
        _osInfoService = osInfoService ?? throw new ArgumentNullException(nameof(osInfoService));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
    }

    #endregion
    /// <summary>
    /// Whitespace-only text counts as empty, so the topic "Bug" with the description "   " leaves
    /// Send disabled.
    /// </summary>
    private bool CanSend() =>
        !IsSending &&
        IsCategorySelected &&
        !string.IsNullOrWhiteSpace(Title) &&
        !string.IsNullOrWhiteSpace(Description);


    /// <summary>
    /// Only null means unselected; any enum value, including the default, counts as selected.
    /// </summary>
    public bool IsCategorySelected => SelectedTopic.HasValue;

    #region Commands

    [RelayCommand]
    private void OpenHelpCenter()
    {
        // A null Customer, a null Subscription or HasValidSubscription false all take the dialog
        // branch and open no window.
        if (Customer?.Subscription is not { HasValidSubscription: true })
        {
            _dialogManager.ShowInfoIconAsync(
                "Unlock AI Chat",
                "AI Chat is available with an active subscription. Upgrade to continue.");
            return;
        }

        _windowService.ShowSingleWindow<WebWindow>("https://vendor.example/96fd1010-e469-4e1a-819a-1e3e95afba0f");
    }

    [RelayCommand]
    private void CopySupportEmail() => CopyToClipboard(SupportEmail);

    [RelayCommand]
    private void CopyCollaborationEmail() => CopyToClipboard(CollaborationEmail);

    /// <summary>
    /// Clipboard exceptions are caught, so a failure shows an error snackbar instead of escaping
    /// the command.
    /// </summary>
    private void CopyToClipboard(string value)
    {
        try
        {
            System.Windows.Forms.Clipboard.SetText(value);
            _snackbarService.Success("Copied", value);
        }
        catch (Exception)
        {
            _snackbarService.Error("Copy failed", "Cannot copy to clipboard.");
        }
    }

    [RelayCommand]
    private void AddFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Images (*.jpg;*.png)|*.jpg;*.png",
        };

        // ShowDialog returns bool?, so both null and false end here without changing Files or
        // LastResult.
        if (dialog.ShowDialog() != true)
            return;

        // The limit is checked before the duplicate test. With 3 files held and 4 new ones chosen,
        // two are added and the third triggers the warning and stops the loop.
        foreach (var file in dialog.FileNames)
        {
            if (Files.Count >= MaxFiles)
            {
                _snackbarService.Caution(
                    "Files limit",
                    $"Maximum {MaxFiles} files are allowed.");
                break;
            }

            if (!Files.Contains(file))
                Files.Add(file);
        }

        // Updated even when every chosen file was already present.
        LastResult = $"Selected files: {Files.Count}/{MaxFiles}";
    }

    [RelayCommand]
    private void RemoveFile(string filePath)
    {
        // A null or blank path is ignored; otherwise Remove drops the first match and does nothing
        // if the path is absent.
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        Files.Remove(filePath);
        LastResult = $"Selected files: {Files.Count}/{MaxFiles}";
    }

    /// <summary>
    /// Enabled only when CanSend holds; the change hooks below refresh this state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        // Setting this before awaiting disables Send through OnIsSendingChanged, which blocks a
        // second submission while the first runs.
        IsSending = true;
        LastResult = null;

        try
        {
            // The null-forgiving access relies on CanSend having required a topic. Texts are
            // trimmed, and the files are copied to a new list, or null when none are attached.
            var request = new ContactTicketRequest
            {
                Category = SelectedTopic!.Value,
                Title = Title.Trim(),
                Description = Description.Trim(),
                ClientVersion = _applicationUpdateManager.Version,
                ClientName = "RalroVel",
                OsInfo = _osInfoService.GetOsInfo(),
                FilePaths = Files.Count > 0 ? Files.ToList() : null,
            };

            // A cancellation surfacing as TaskCanceledException is handled by its own catch below.
            Result result = await _serverHttpClient.SendContactTicket(
                request, CancellationTokenSource.Token);

            if (result.Succeeded)
            {
                // Resetting these fields fires their change hooks, which disable Send until the
                // form is filled again.
                SelectedTopic = null;
                Title = string.Empty;
                Description = string.Empty;
                Files.Clear();
                LastResult = "OK";

                _snackbarService.Success(
                    "Sent",
                    "We have received your message. We will respond to your email as soon as possible.");
            }
            else
            {
                // Falls back to fixed text when the failed result carries no error.
                LastResult = result.Error?.ToString() ?? "Unknown server error";
                _snackbarService.Error("Cannot send", LastResult);
            }
        }
        catch (TaskCanceledException)
        {
            // This catch precedes the general one, so cancellation appears as a caution rather
            // than a network error.
            LastResult = "Cancelled";
            _snackbarService.Caution("Cancelled", "Request was cancelled.");
        }
        catch (Exception ex)
        {
            // The exception message is kept in LastResult, while the snackbar shows only a generic
            // message.
            LastResult = ex.Message;
            _snackbarService.Error("Network error", "Cannot reach server. Please try again later.");
        }
        finally
        {
            // Runs on every path, so Send becomes available again after success, failure or an
            // exception.
            IsSending = false;
        }
    }

    [RelayCommand]
    private void Join()
    {
        OpenUrl(CommunityUrl);
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            _snackbarService.Error("Cannot open link", "Cannot open the Telegram link.");
        }
    }

    #endregion

    #region React methods

    /// <summary>
    /// IsCategorySelected is computed from SelectedTopic, so its change must be raised here by hand
    /// before Send is re-checked.
    /// </summary>
    partial void OnSelectedTopicChanged(TicketCategory? value)
    {
        OnPropertyChanged(nameof(IsCategorySelected));
        SendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each property CanSend reads has a hook like this, which keeps the command's enabled state
    /// current.
    /// </summary>
    partial void OnTitleChanged(string value) => SendCommand.NotifyCanExecuteChanged();
    partial void OnDescriptionChanged(string value) => SendCommand.NotifyCanExecuteChanged();
    partial void OnIsSendingChanged(bool value) => SendCommand.NotifyCanExecuteChanged();


    #endregion
}
