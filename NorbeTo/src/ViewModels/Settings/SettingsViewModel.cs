/*
 * Backs the settings page: it shows the app version, mirrors three user preferences into bindable
 * properties, and offers commands to check for and install updates, open the plugins, startup and
 * what's-new windows, and launch links. The constructor copies the stored preferences in through
 * LoadPreferences, which sets a flag so the update-channel handler stays quiet during that load.
 * From then on, each preference property's change handler writes the new value back to the
 * preferences service. A private-mode change is also broadcast on the default weak-reference
 * messenger.
 */
using System.Diagnostics;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using NorbeTo.Core.Extensions;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;

using NorbeTo.Messages;
using NorbeTo.Services.Announcement;
using NorbeTo.Services.Presentation;
using NorbeTo.Views.Windows;
using NorbeTo.Workspaces.Services;

using Velopack;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.ViewModels.Settings;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ApplicationUpdateManager _applicationUpdateManager;
    private readonly ISnackbarService _snackbarService;
    private readonly INavigationService _navigationService;
    private readonly IWindowService _windowService;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly IAnnouncementService _announcementService;
    private readonly WhatsNewPageDefinition _whatsNewPageDefinition;
    private readonly IProjectLocalService _localProjects;

    [ObservableProperty]
    private string _appVersion;

    [ObservableProperty]
    private bool _saveFilesOnComputer;

    [ObservableProperty]
    private bool _privateMode;

    [ObservableProperty]
    private UpdateChannel _selectedUpdateChannel;

    /// <summary>
    /// True only while LoadPreferences runs; during that time OnSelectedUpdateChannelChanged skips
    /// its snackbar.
    /// </summary>
    private bool _isLoadingPreferences;

    public SettingsViewModel(
        ApplicationUpdateManager applicationUpdateManager,
        ISnackbarService snackbarService,
        IWindowService windowService,
        INavigationService navigationService,
        IUserPreferencesService userPreferencesService,
        IAnnouncementService announcementService,
        WhatsNewPageDefinition whatsNewPageDefinition,
        IProjectLocalService localProjects)
    {
        _applicationUpdateManager = applicationUpdateManager;
        _snackbarService = snackbarService;
        _windowService = windowService;
        _navigationService = navigationService;
        _userPreferencesService = userPreferencesService;
        _announcementService = announcementService;
        _whatsNewPageDefinition = whatsNewPageDefinition;
        // Only this dependency is null-checked; the others are stored as given.
        _localProjects = localProjects ?? throw new ArgumentNullException(nameof(localProjects));
        AppVersion = _applicationUpdateManager.Version;
        // Lists every UpdateChannel value so the view can offer them all as choices.
        UpdateChannelOptions = Enum.GetValues<UpdateChannel>();

        LoadPreferences();
    }

    public UpdateChannel[] UpdateChannelOptions { get; }

    private void LoadPreferences()
    {
        _isLoadingPreferences = true;
        try
        {
            // These setters run their change handlers when a loaded value differs from the field's
            // default, so values are written back and a true PrivateMode sends a message.
            SaveFilesOnComputer = _userPreferencesService.SaveFilesOnComputer;
            PrivateMode = _userPreferencesService.PrivateMode;
            SelectedUpdateChannel = _userPreferencesService.UpdateChannel;
        }
        finally
        {
            // Reset in finally so the flag is cleared even if reading a preference throws.
            _isLoadingPreferences = false;
        }
    }

    /// <summary>
    /// The generated command is enabled only when the app reports itself as installed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdates()
    {
        // A failed check shows its error; on success, a non-null Value means a newer release was
        // found.
        var result = await _applicationUpdateManager.CheckForUpdatesAsync(default);

        if (!result.Succeeded)
        {
            _snackbarService.Caution("Unable to check for updates", result.Error);
            return;
        }

        if (result.Value is not null)
        {
            var newReleaseDialogResult = System.Windows.MessageBox.Show(
                "Would you like to download it now and update the app?",
                "New update available",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

            // Only a No answer declines; any other result goes on to the update.
            if (newReleaseDialogResult != System.Windows.MessageBoxResult.No)
            {
                var updateResult = await _applicationUpdateManager.TryUpdateSilently(default);
                if (!updateResult.Succeeded)
                {
                    // A failed update is reported in a snackbar instead of being thrown.
                    _snackbarService.Caution("Update unavailable", updateResult.Error);
                }
            }
        }
        else
        {
            _snackbarService.Success("No updates found", "You are currently using the latest version of the app");
        }
    }

    private bool CanCheckForUpdates()
    {
        return _applicationUpdateManager.IsInstalled;
    }

    [RelayCommand]
    private void ManagePlugins()
    {
        _windowService.ShowSingleWindow<PluginsInstallWindow>();
    }

    [RelayCommand]
    private async Task ShowStartupWindow()
    {
        var window = _windowService.ShowSingleWindow<StartupProjectWindow>();

        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the Closed handler; TrySetResult ignores any later Closed events.
        var closed = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The path is read from the window's view model at the moment it closes.
        window.Closed += (_, _) => closed.TrySetResult(window.ViewModel.ProjectPathToStart);

        var projectPath = await closed.Task;
        // A blank path, or one whose file does not exist, loads nothing.
        if (!string.IsNullOrWhiteSpace(projectPath) && File.Exists(projectPath))
        {
            await _localProjects.LoadFromPath(projectPath, CancellationToken.None);
        }
    }
    
    [RelayCommand]
    private void ShowWhatsNew()
    {
        _announcementService.Show(_whatsNewPageDefinition);
    }

    [RelayCommand]
    private void OpenUrl(string url)
    {
        // UseShellExecute hands the string to the shell, so a web address opens in the default
        // handler instead of being started as an executable.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [RelayCommand]
    private void ToggleSaveFilesOnComputer()
    {
        SaveFilesOnComputer = !SaveFilesOnComputer;
        // The property setter has already written this value through OnSaveFilesOnComputerChanged,
        // so this second write stores the same value again.
        _userPreferencesService.SaveFilesOnComputer = SaveFilesOnComputer;
    }

    [RelayCommand]
    private void TogglePrivateMode()
    {
        PrivateMode = !PrivateMode;
        // As in the toggle above, the change handler has already stored the value and sent the
        // private-mode message.
        _userPreferencesService.PrivateMode = PrivateMode;
    }

    partial void OnSaveFilesOnComputerChanged(bool value)
    {
        _userPreferencesService.SaveFilesOnComputer = value;
    }

    partial void OnPrivateModeChanged(bool value)
    {
        _userPreferencesService.PrivateMode = value;
        WeakReferenceMessenger.Default.Send(new PrivateModeChangedMessage(value));
    }

    partial void OnSelectedUpdateChannelChanged(UpdateChannel value)
    {
        // The channel is stored even while preferences are loading; only the notice below is
        // skipped.
        _userPreferencesService.UpdateChannel = value;
        if (_isLoadingPreferences)
        {
            return;
        }

        _snackbarService.Success("Update channel changed", "The change takes effect on the next app launch.");
    }
}
