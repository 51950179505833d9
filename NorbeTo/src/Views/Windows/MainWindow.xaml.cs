using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorbeTo.Core;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Realtime;
using NorbeTo.Messages;
using NorbeTo.Services.ApplicationStatus;
using NorbeTo.Services.SignOut;
using NorbeTo.Services.Ui;
using NorbeTo.UserControls.ApplicationStatus;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Plugins;
using NorbeTo.Workspaces.Services;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;


public partial class MainWindow : FluentWindow, INavigationWindow, IAppWindow
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISnackbarService _snackbarService;
    private readonly SignalRealtimeHandler _realtimeHandler;
    private readonly IProjectManagerService _projectManager;
    private readonly UiState _uiState;
    private readonly ILogger<MainWindow> _logger;
    /// <summary>
    /// Set while a close waits for a requested sign-out to finish.
    /// </summary>
    private bool _handlingClose;

    /// <summary>
    /// Cancelled when the window closes; the startup sequence checks it after each await so it
    /// stops once the window is gone.
    /// </summary>
    private readonly CancellationTokenSource _connectionCancellation = new();
    private readonly SessionSignOutCoordinator _signOut;

    public ApplicationStatusService ApplicationStatus { get; }

    [ViewModel]
    public MainViewModel ViewModel { get; }

    public IServiceScope? ServiceScope { get; set; }

    public MainWindow(
        IServiceProvider serviceProvider,
        MainViewModel viewModel,
        INavigationService navigationService,
        INavigationViewPageProvider pageProvider,
        ISnackbarService snackbarService,
        IContentDialogService contentDialogService,
        IProjectManagerService projectManager,
        UiState uiState,
        ILogger<MainWindow> logger,
        SignalRealtimeHandler signalRealtimeHandler,
        ApplicationStatusService applicationStatus,
        SessionSignOutCoordinator signOut)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _realtimeHandler = signalRealtimeHandler ?? throw new ArgumentNullException(nameof(signalRealtimeHandler));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _uiState = uiState ?? throw new ArgumentNullException(nameof(uiState));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ApplicationStatus = applicationStatus;
        _signOut = signOut;
        // The web view is shown only while the status overlay is hidden; ApplicationStatusChanged
        // keeps this in step later.
        _uiState.IsWebViewVisible = !ApplicationStatus.State.IsVisible;

        ViewModel = viewModel;
        DataContext = this;

        // Must come before the service setup below, which needs RootNavigation, SnackbarPresenter
        // and RootContentDialog to exist.
        InitializeComponent();

        SetPageService(pageProvider);

        navigationService.SetNavigationControl(RootNavigation);
        snackbarService.SetSnackbarPresenter(SnackbarPresenter);
        contentDialogService.SetDialogHost(RootContentDialog);

        RegisterMessages();

        ApplicationStatus.State.PropertyChanged += ApplicationStatusChanged;

        // Paired with Dispose in Window_OnClosed.
        _signOut.Initialize();

        Closing += MainWindow_Closing;
    }

    private async Task UpdatePluginsOnStartupAsync()
    {
        // Skipped entirely unless the program requested a plugin update at start.
        if (!Program.ShouldUpdatePluginsOnStartup)
            return;
        try
        {
            var pluginsInstallViewModel = _serviceProvider.GetRequiredService<PluginsInstallViewModel>();

            await pluginsInstallViewModel.Update();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updating plugins failed with exception.");
        }
    }



    void MainWindow_OnSourceInitialized(object? sender, System.EventArgs e)
    {
        // Runs in SourceInitialized, before the first show, so the window never appears at its
        // default size.
        PositionWindowWithMargin(this, verticalMarginRatio: 0.05, horizontalMarginRatio: 0.05);

        NorbeTo.Infrastructure.Windows.Interop.DisplayInterop.AttachCustomMaximize(this, new Thickness(1));
    }

    // ================ ADDON: Sæt vindue til monitors work area samt fordel tilgængelig plads mellem horisontalt og vertikalt med margin mellemrum =================
    /// <summary>
    /// Sætter vinduets position/størrelse til midten af den aktive skærms Work Area
    /// med eksplicitte vertikale og horisontale marginer.
    /// </summary>
    /// <param name="window">Vinduet der skal placeres.</param>
    /// <param name="verticalMarginRatio">Vertikal margin som andel af skærmens Work Area (0–1). Standard = 5%.</param>
    /// <param name="horizontalMarginRatio">Horisontal margin som andel af skærmens Work Area (0–1). Standard = 5%.</param>
    private static void PositionWindowWithMargin(Window window, double verticalMarginRatio = 0.05, double horizontalMarginRatio = 0.05)
    {
        // The work area is in device-independent units, matching WPF window sizes; with a
        // 1920x1040 work area and 5% margins the window becomes 1728x936 at offset (96, 52).
        var work = NorbeTo.Infrastructure.Windows.Interop.DisplayInterop.GetWorkingAreaDip(window);

        // Tilgængelig bredde og højde i DIP inkl. marginer
        double containerW = work.Width * (1.0 - 2.0 * horizontalMarginRatio);
        double containerH = work.Height * (1.0 - 2.0 * verticalMarginRatio);

        // Start med at ønske et vindue der udfylder hele container-området
        double targetW = containerW;
        double targetH = containerH;

        

        // Endelig position: centreret i Work Area, men forskudt pga. marginer
        double left = work.Left + work.Width * horizontalMarginRatio;
        double top = work.Top + work.Height * verticalMarginRatio;

        // MinWidth and MinHeight win over the margin, so on a small screen the window may run past
        // the work area.
        window.Width = Math.Max(window.MinWidth, targetW);
        window.Height = Math.Max(window.MinHeight, targetH);
        window.Left = left;
        window.Top = top;
    }

    /// <summary>
    /// A sign-out that was requested (and not yet done) finishes before the window closes, so the
    /// project is saved first; closes are held back until then. When the sign-out does not
    /// finish, the window stays open with the status showing why.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (!_signOut.IsRequested || _signOut.HasSignedOut)
            return;

        e.Cancel = true;
        if (_handlingClose)
            return;

        _handlingClose = true;
        var signedOut = await _signOut.SignOutBeforeCloseAsync();
        _handlingClose = false;
        if (signedOut)
            Close();
    }

    private void ApplicationStatusChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ApplicationStatusViewModel.IsVisible))
            return;

        // While the overlay is up, focus is cleared so keystrokes do not reach controls hidden
        // behind it.
        _uiState.IsWebViewVisible = !ApplicationStatus.State.IsVisible;
        if (ApplicationStatus.State.IsVisible)
        {
            Keyboard.ClearFocus();
        }
    }

    /// <summary>
    /// Registers for notification messages, which are shown as snackbars.
    /// </summary>
    private void RegisterMessages()
    {
        // Weak registration plus UnregisterAll on close keeps the messenger from holding this
        // window alive.
        WeakReferenceMessenger.Default.Register<NotificationMessage>(this, (o, message) =>
        {
            _snackbarService.Show(message.Value);
        });
    }
    #region Navigation

    public INavigationView GetNavigation()
    {
        return RootNavigation;
    }

    public bool Navigate(Type pageType)
    {
        return RootNavigation.Navigate(pageType);
    }

    public void ShowWindow()
    {
        Show();
    }

    public void CloseWindow()
    {
        Close();
    }

    public void SetPageService(INavigationViewPageProvider pageProvider)
    {
        RootNavigation.SetPageProviderService(pageProvider);
    }

    private async void Window_OnContentRendered(object? sender, EventArgs e)
    {
        // Runs once the content is drawn, so the window is visible while loading continues.
        await ViewModel.OnMainWindowLoaded();

        if (_connectionCancellation.IsCancellationRequested)
            return;  //MainWindow er lukket under du ventede på OnMainWindowLoaded

        // Realtime start gets the closing token, so closing the window during the start cancels
        // it.
        await _realtimeHandler.Start(_connectionCancellation.Token);

        if (!_connectionCancellation.IsCancellationRequested)
        {
            // FIRE-AND-FORGET: Vi venter IKKE på resultatet, så appen kan fortsætte med at blive klar.
            UpdatePluginsOnStartupAsync();
        }
    }

    private async void Window_OnClosed(object? sender, EventArgs e)
    {
        // Order matters: handlers are unhooked and the token cancelled before the asynchronous
        // Stop, so nothing reacts during shutdown.
        ApplicationStatus.State.PropertyChanged -= ApplicationStatusChanged;
        _signOut.Dispose();

        ApplicationStatus.Dispose();

        _connectionCancellation.Cancel();

        WeakReferenceMessenger.Default.UnregisterAll(this);

        // Stopper realtime-handler sikkert, så vi undgår at vente på sidste event
        try
        {
            await _realtimeHandler.Stop();
        }
        finally
        {
            // Disposed only after Stop has finished, even when it throws, because the started
            // connection still holds the token.
            _connectionCancellation.Dispose();
        }
    }

    private void RootNavigation_SelectionChanged(NavigationView? sender, RoutedEventArgs args)
    {
        if (sender is not { } navigation)
            return;

        // Mirrors the navigation selection into the view model; a null sender is ignored.
        ViewModel.SelectedNavigationItem = navigation.SelectedItem;
    }
    #endregion
}
