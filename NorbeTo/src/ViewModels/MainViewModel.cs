/*
 * Acts as the main window's view model: it builds the fixed navigation menu and footer, keeps the
 * window title in step with the open project, its unsaved flag and private mode, and runs the
 * once-per-session startup flow. The constructor builds the menus and subscribes to three
 * messenger messages, whose handlers update private fields and then rebuild the title through
 * RefreshApplicationTitle. OnMainWindowLoaded is meant to run after the window loads. It shows the
 * announcement, then optionally the startup project picker and the plugin installer, and finally
 * attaches the cloud project service to protocol activation. Close detaches that service again and
 * then closes the current page's view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using static NorbeTo.Core.Workspaces.ProjectDefinition;
using NorbeTo.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Announcement;
using NorbeTo.Views.Windows;
using NorbeTo.Workspaces.Services;
using System.Collections.ObjectModel;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;
using INavigationViewItem = Wpf.Ui.Controls.INavigationViewItem;

namespace NorbeTo.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>Prefijo del título de la ventana (solo texto).</summary>
    private static readonly string _appTitleBase = "RalroVel AI";

    /// <summary>Prefijo del título en la barra: mismo texto que el título de la ventana.</summary>
    public string ApplicationName => _appTitleBase;

    /// <summary>
    /// Texto secundario que se le antepone al nombre del proyecto en el tooltip
    /// de hover de los items de la navegación Projects. Refleja la fuente actual.
    /// </summary>
    public string? ProjectSourceLabel => _currentProjectSource?.ToString();

    /// <summary>Icono que se renderiza a la izquierda del nombre del proyecto en hover, según la fuente.</summary>
    public SymbolRegular ProjectSourceIcon => _currentProjectSource switch
    {
        ProjectSource.Cloud => SymbolRegular.Cloud32,
        _ => SymbolRegular.HardDrive20,
    };

    private bool _isInitialized = false;
    /// <summary>
    /// Guards OnMainWindowLoaded so the startup flow runs at most once for this instance.
    /// </summary>
    private bool _firstRunFlowHandled;
    /// <summary>
    /// Not readonly because it is assigned inside the constructor's initialization block; only
    /// NotifyCurrentPageClose reads it, to resolve the page that is currently shown.
    /// </summary>
    private INavigationViewPageProvider _pageService;
    private readonly IWindowService _windowService;
    private readonly IAppLaunchStateService _appLaunchStateService;
    private readonly IAnnouncementService _announcementService;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly IProjectLocalService _localProjects;
    private readonly IProjectCloudService _cloudProjects;
    private readonly RalroVelProtocolActivation _protocolActivation;

    /// <summary>
    /// IsBreadcrumbVisible is computed from this item, so every selection change also raises a
    /// change notification for it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBreadcrumbVisible))]
    private INavigationViewItem _selectedNavigationItem;

    /// <summary>
    /// Hidden when nothing is selected or when the Render, Tools or Tutorial page is selected;
    /// every other page shows the breadcrumb.
    /// </summary>
    public bool IsBreadcrumbVisible =>
        SelectedNavigationItem is not null &&
        SelectedNavigationItem.TargetPageType != typeof(Views.Pages.RendererPage) &&
        SelectedNavigationItem.TargetPageType != typeof(Views.Pages.Tools.ToolsPage) &&
        SelectedNavigationItem.TargetPageType != typeof(Views.Pages.TutorialPage);

    /// <summary>
    /// Full window title: the base name followed by the suffix that RefreshApplicationTitle builds.
    /// </summary>
    [ObservableProperty]
    private string _applicationTitle = string.Empty;

    /// <summary>
    /// Holds only the suffix part of the title, for example " - Plan - unsaved", without the base
    /// name.
    /// </summary>
    [ObservableProperty]
    private string _projectTitle = string.Empty;

    /// <summary>Proyecto abierto actualmente; null si no hay proyecto.</summary>
    string? _currentProjectName;
    /// <summary>
    /// Taken from the last AppTitleProjectName message; while it is null the source label is null
    /// and the icon falls back to the hard drive.
    /// </summary>
    ProjectSource? _currentProjectSource;
    bool _isProjectUnsaved;
    /// <summary>
    /// Seeded from preferences in the constructor and afterwards kept current by
    /// PrivateModeChangedMessage.
    /// </summary>
    bool _isPrivateModeOn = false;


    [ObservableProperty]
    private ObservableCollection<object> _navigationItems = new ObservableCollection<object>();

    [ObservableProperty]
    private ObservableCollection<object> _navigationFooter = new ObservableCollection<object>();

    [ObservableProperty]
    private bool _isModalOverlayVisible;
    
    public MainViewModel(
        INavigationViewPageProvider pageService,
        IWindowService windowService,
        IAppLaunchStateService appLaunchStateService,
        IAnnouncementService announcementService,
        IUserPreferencesService userPreferencesService,
        IProjectLocalService localProjects,
        IProjectCloudService cloudProjects,
        RalroVelProtocolActivation protocolActivation)
    {
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _appLaunchStateService = appLaunchStateService ?? throw new ArgumentNullException(nameof(appLaunchStateService));
        _announcementService = announcementService ?? throw new ArgumentNullException(nameof(announcementService));
        _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
        _localProjects = localProjects ?? throw new ArgumentNullException(nameof(localProjects));
        _cloudProjects = cloudProjects ?? throw new ArgumentNullException(nameof(cloudProjects));
        _protocolActivation = protocolActivation ?? throw new ArgumentNullException(nameof(protocolActivation));
        // Read before RefreshApplicationTitle runs at the end of the constructor, so the very
        // first title already carries the private mode suffix.
        _isPrivateModeOn = _userPreferencesService.PrivateMode;

        if (!_isInitialized)
        {
            InitializeViewModel();
            RegisterMessages();
            _pageService = pageService;
            _isInitialized = true;
        }

        // No project is known yet, so the title is the base name, plus " (private mode)" when that
        // preference is on.
        RefreshApplicationTitle();
    }

    /// <summary>
    /// First-launch announcement + startup project window (once per application session).
    /// </summary>
    public async Task OnMainWindowLoaded()
    {
        if (_firstRunFlowHandled)
        {
            return;
        }

        // The flag is set before the first await, so a second call made while this one is still
        // awaiting returns at once.
        _firstRunFlowHandled = true;

        // Read once, before MarkLaunched, so the rest of this method still treats the session as a
        // first launch.
        var hasLaunchedBefore = _appLaunchStateService.HasLaunchedBefore();
        if (!hasLaunchedBefore)
        {
            _appLaunchStateService.MarkLaunched();
        }

        // Getting-started content is requested only on a first launch.
        await _announcementService.ShowStartupAnnouncementAsync(showGettingStarted: !hasLaunchedBefore);

        // An incoming ralrovel:// project must not be covered by the startup
        // project picker — the protocol activation opens it directly below.
        // (The picker still appears on protocol-less launches, as before.)
        if (!_protocolActivation.HasPendingProject)
        {
            await ShowStartupProjectWindowAsync();
        }

        if (!hasLaunchedBefore)
        {
            // The plugin install dialog appears only on a first launch, after the project decision
            // has been made.
            _windowService.ShowSingleWindow<PluginsInstallWindow>(showAsDialog: true);
        }

        // After first-run and the startup project decision (which may legitimately
        // be "no project"), apply a ralrovel:// launch or refresh-motivated project
        // reopen. Never on shutdown-concern cancellation.
        if (!CancellationTokenSource.IsCancellationRequested)
        {
            await _protocolActivation.AttachProjectServiceAsync(
                _cloudProjects, CancellationTokenSource.Token);
        }
    }

    private async Task ShowStartupProjectWindowAsync()
    {
        // Default: display it. Honoured only when the user has explicitly opted out via preferences.
        if (_userPreferencesService.DontShowStartupProjectWindow)
        {
            // With the opt-out set, no window is shown and no project is loaded here.
            return;
        }

        var startupWindow = _windowService.ShowSingleWindow<StartupProjectWindow>(showAsDialog: true);

        // Modal dialog response: wait for the window to close before navigating.
        var closed = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The path is read from the window's view model at the moment it closes; TrySetResult
        // ignores any later Closed event, and RunContinuationsAsynchronously keeps the code after
        // the await from running inline inside the event handler.
        startupWindow.Closed += (_, _) => closed.TrySetResult(startupWindow.ViewModel.ProjectPathToStart);

        var projectPath = await closed.Task;
        // A blank path or a file that no longer exists means no project is opened, and no error is
        // shown.
        if (!string.IsNullOrWhiteSpace(projectPath) && File.Exists(projectPath))
        {
            // Passes CancellationToken.None, so this load is not tied to the view model's own
            // cancellation source.
            await _localProjects.LoadFromPath(projectPath, CancellationToken.None, null);
        }
    }

    public override void Close()
    {
        // The cloud project service is detached before the base close runs and before the current
        // page's view model is closed.
        _protocolActivation.DetachProjectService(_cloudProjects);
        base.Close();

        // Cascades the close to the selected page's view model, resolved through the page
        // provider.
        NotifyCurrentPageClose();
    }
    
    private void InitializeViewModel()
    {
        ApplicationTitle = _appTitleBase;

        // The Render, Tools and Tutorial entries are the ones that IsBreadcrumbVisible excludes;
        // note that the Org entry carries the tag "Organization", not its display text.
        NavigationItems = new ObservableCollection<object>
        {
            new NavigationViewItem()
            {
                Content = "Render",
                Tag = "Render",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Home24 },
                TargetPageType = typeof(Views.Pages.RendererPage)
            },
            new NavigationViewItem()
            {
                Content = "Projects",
                Tag = "Projects",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Folder24 },
                TargetPageType = typeof(Views.Pages.Projects.ProjectsPage)
            },
            new NavigationViewItem()
            {
                Content = "History",
                Tag = "History",
                Icon = new SymbolIcon { Symbol = SymbolRegular.DataBarVertical24 },
                TargetPageType = typeof(Views.Pages.History.HistoryPage)
            },
            new NavigationViewItem()
            {
                Content = "Org",
                Tag = "Organization",
                Icon = new SymbolIcon { Symbol = SymbolRegular.People24 },
                TargetPageType = typeof(Views.Pages.Organizations.OrganizationRoutingPage)
            },
            new NavigationViewItem()
            {
                Content = @"Tutorial",
                Tag = "Tutorial",
                Icon = new SymbolIcon { Symbol = SymbolRegular.VideoClip24 },
                TargetPageType = typeof(Views.Pages.TutorialPage)
            },
            new NavigationViewItem()
            {
                Content = "Tools",
                Tag = "Tools",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Apps16 },
                TargetPageType = typeof(Views.Pages.Tools.ToolsPage)
            }
        };

        // Footer entries are stored in a collection separate from the main menu items.
        NavigationFooter = new ObservableCollection<object>
        {
            new NavigationViewItem()
            {
                Content = "Account",
                Tag = "Account",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Person28 },
                TargetPageType = typeof(Views.Pages.Account.AccountPage)
            },
            new NavigationViewItem()
            {
                Content = "Contact",
                Tag = "Contact",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Chat24 },
                TargetPageType = typeof(Views.Pages.ContactPage)
            },
            new NavigationViewItem()
            {
                Content = "Settings",
                Tag = "Settings",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Settings24 },
                TargetPageType = typeof(Views.Pages.Settings.SettingsPage)
            },
        };
    }

    private void RegisterMessages()
    {
        // WeakReferenceMessenger holds this recipient weakly, so these subscriptions alone do not
        // keep the view model alive.
        WeakReferenceMessenger.Default.Register<AppTitleProjectName>(this, (o, message) =>
        {
            // A blank or whitespace name is stored as null, which drops the project segment from
            // the title.
            _currentProjectName = string.IsNullOrWhiteSpace(message.Value)
                ? null
                : message.Value;
            // The source is stored even when the name is blank, so the icon and label can still
            // change.
            _currentProjectSource = message.Source;
            RefreshApplicationTitle();
        });

        WeakReferenceMessenger.Default.Register<AppTitleProjectIsUnsaved>(this, (o, message) =>
        {
            _isProjectUnsaved = message.Value;
            RefreshApplicationTitle();
        });

        WeakReferenceMessenger.Default.Register<PrivateModeChangedMessage>(this, (_, msg) =>
        {
            _isPrivateModeOn = msg.Value;
            RefreshApplicationTitle();
        });
    }

    /// <summary>
    /// Suffix order is fixed as name, then unsaved, then private mode. For example, "RalroVel AI -
    /// Plan - unsaved (private mode)". With no project and no flags, the title is just the base
    /// name.
    /// </summary>
    private void RefreshApplicationTitle()
    {
        // Example: no project, unsaved set, private mode off gives the suffix " - unsaved" and the
        // title "RalroVel AI - unsaved".
        var suffix = string.Empty;
        if (!string.IsNullOrWhiteSpace(_currentProjectName))
        {
            suffix = $" - {_currentProjectName}";
        }

        if (_isProjectUnsaved)
        {
            suffix += " - unsaved";
        }
        if(_isPrivateModeOn)
        {
            suffix += " (private mode)";
        }

        ProjectTitle = suffix;
        // ApplicationName returns the same constant that InitializeViewModel assigns, so the title
        // always starts with the base name.
        ApplicationTitle = ApplicationName + ProjectTitle;

        // Notificar bindings de la barra y de los badges de la navegación.
        OnPropertyChanged(nameof(ProjectSourceLabel));
        // ProjectSourceLabel and ProjectSourceIcon are computed properties with no backing
        // notifications, so they are raised by hand on every refresh.
        OnPropertyChanged(nameof(ProjectSourceIcon));
    }

    private void NotifyCurrentPageClose()
    {
        // When nothing is selected, no page view model is closed.
        var pageType = SelectedNavigationItem?.TargetPageType;
        if (pageType == null)
        {
            return;
        }

        // Only a page that is a FrameworkElement whose DataContext derives from ViewModelBase gets
        // closed; any other page is left untouched.
        if (_pageService.GetPage(pageType) is FrameworkElement page &&
            page.DataContext is ViewModelBase viewModelBase)
        {
            viewModelBase.Close();
        }
    }
}
