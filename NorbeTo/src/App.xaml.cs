/*
 * Builds a generic host whose configuration comes from JSON files and whose logging goes through
 * Serilog, and fills its container with the app's windows, pages, view models and services. At
 * startup a named mutex keeps one primary instance per user session. A later instance forwards its
 * file argument to the primary through a named pipe client and shuts down. The primary instance
 * installs exception logging, starts the host and its hosted services, and then opens a supported
 * startup file if a valid session exists. On exit it releases the mutex, then stops and disposes
 * the host.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using NorbeTo.Services;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.History;
using NorbeTo.ViewModels.Account;
using NorbeTo.ViewModels.Account.Payments;
using NorbeTo.ViewModels.Announcement;
using NorbeTo.ViewModels.Contact;
using NorbeTo.ViewModels.Login;
using NorbeTo.ViewModels.Export;
using NorbeTo.ViewModels.Organizations;
using NorbeTo.ViewModels.Plugins;
using NorbeTo.ViewModels.Presets;
using NorbeTo.ViewModels.Projects;
using NorbeTo.ViewModels.Renderer;
using Options.Wpf.Abstractions;
using Options.Wpf.Services;
using NorbeTo.Services.Generation;
using NorbeTo.Services.PromptPresets;
using NorbeTo.Services.Ui;
using NorbeTo.Views.Pages;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Pipes.Messages;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Pipes.Services;
using NorbeTo.Core.Plugins;
using NorbeTo.ViewModels.Tools;
using NorbeTo.Views.Pages.Account;
using NorbeTo.Views.Pages.Account.Payments;
using NorbeTo.Views.Pages.History;
using NorbeTo.Views.Pages.Organizations;
using NorbeTo.Views.Pages.Settings;
using NorbeTo.Views.Pages.Projects;
using NorbeTo.Views.Pages.Login;
using NorbeTo.Views.Pages.Tools;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.ViewModels.Settings;
using NorbeTo.Services.Pulse;
using NorbeTo.UserControls.Organizations;
using NorbeTo.Views.Windows;
using Microsoft.Extensions.Http;
using NorbeTo.Views.Windows.Tools;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using NorbeTo.Services.Nodes;
using NorbeTo.Core.Extensions;
using NorbeTo.Infrastructure.Windows;
using NorbeTo.ViewModels.Renderer.Nodes;
using NorbeTo.ViewModels.Tutorial;
using NorbeTo.Services.Video;
using NorbeTo.Services.Clipboard;
using NorbeTo.Services.Files;
using NorbeTo.Services.Announcement;
using NorbeTo.Services.ApplicationStatus;
using NorbeTo.Services.SignOut;
using System.Windows.Threading;
using ApplicationHostService = NorbeTo.Services.ApplicationHostService;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.Workspaces;
using NorbeTo.Workspaces.Services;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;
using NorbeTo.Services.Pdf;
using NorbeTo.Services.ScreenRecorder;
using NorbeTo.Services.Presentation;
using NorbeTo.Core.Utils;
using NorbeTo.Core.Authentication.Abstractions;

namespace NorbeTo
{
    public partial class App
    {
        /// <summary>
        /// Built once in the constructor. Every service lookup in this class goes through it, and
        /// OnExit stops and disposes it.
        /// </summary>
        private readonly IHost _host;

        /// <summary>
        /// Static, and assigned only at the end of the constructor. Until then it is null, so every
        /// handler calls it with the null-conditional operator.
        /// </summary>
        private static Microsoft.Extensions.Logging.ILogger<App>? logger;
        /// <summary>
        /// The constructor asks for initial ownership of this named mutex. That only succeeds when
        /// no other process holds the name. OnStartup then tests ownership with a zero-timeout
        /// WaitOne.
        /// </summary>
        private static readonly Mutex appMutex = new Mutex(true, "PrideRixAIRendererAppMutex");
        /// <summary>
        /// Records whether this process is the primary instance. OnExit uses it to gate
        /// ReleaseMutex, which throws when called by a thread that does not own the mutex.
        /// </summary>
        private bool _ownsAppMutex;

        /// <summary>
        /// The host's root provider. A scoped service resolved here is not tied to a child scope
        /// and lives as long as the host.
        /// </summary>
        public System.IServiceProvider Services => _host.Services;

        /// <summary>
        /// Resolved on every access, but UiState is registered as a singleton, so each call returns
        /// the same instance.
        /// </summary>
        public UiState UiState => Services.GetRequiredService<UiState>();

        /// <summary>
        /// Fixed to Production, so appsettings.Production.json is the optional override file looked
        /// for, and default scope validation stays off.
        /// </summary>
        private static string DefaultEnvironmentName => Environments.Production;

        /// <summary>
        /// Delegates to the main constructor with no extra registrations.
        /// </summary>
        public App() : this(null)
        {

        }

        /// <summary>
        /// configureServices is invoked after all built-in registrations. A registration it adds
        /// for an already registered type wins when a single instance is resolved, so callers can
        /// replace services.
        /// </summary>
        public App(Action<HostBuilderContext, IServiceCollection>? configureServices)
        {
            // ClearProviders removes the default builder's logging providers, so log output only
            // goes where the AddSerilog call below sends it.
            _host = Host.CreateDefaultBuilder()
           .UseEnvironment(DefaultEnvironmentName)
           .ConfigureLogging(c => c.ClearProviders())
           .ConfigureAppConfiguration((context, configurationBuilder) =>
           {

               configurationBuilder.SetBasePath(AppContext.BaseDirectory);
               // Required and not reloaded: Build throws if appsettings.json is missing next to
               // the executable.
               configurationBuilder.AddJsonFile("appsettings.json", false, false);
               // Optional, and added after the base file, so any key present here overrides the
               // same key from appsettings.json.
               configurationBuilder.AddJsonFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.json", true, false);
           })
           .ConfigureServices((context, services) =>
           {
               services.AddLogging(logging =>
               {
                   logging.AddSerilog();
               });

               // Hosted services start in registration order when the host is started in
               // HandleStartupFile.
               services.AddHostedService<ApplicationHostService>();
               // The factory makes the hosted service the same singleton that is registered in
               // RegisterApplicationServices, not a second instance. The factory runs lazily, so
               // the later registration is still found.
               services.AddHostedService<ScreenRecordingWindowService>(provider => provider.GetRequiredService<ScreenRecordingWindowService>());
               services.AddHostedService<ExternalApiNamedPipeService>();

               // Application-level services go in before the core and Windows infrastructure
               // registrations that follow.
               RegisterApplicationServices(services);

               services.RegisterCoreServices(context.Configuration);
               services.RegisterWindowsInfrastructure();
               services.AddTransient<IFieldViewModelFactory, FieldViewModelFactory>();
               services.AddTransient<IOptionsPanelViewModelFactory, OptionsPanelViewModelFactory>();

                // Main Window
                services.AddTransient<MainWindow>();
               // Resolves through the transient MainWindow registration, so each request for
               // INavigationWindow creates a new window.
               services.AddTransient<INavigationWindow>(s => s.GetRequiredService<MainWindow>());

               // Windows are transient while their view models are scoped. Windows built from the
               // same scope share one view model instance.
               services.AddScoped<MainViewModel>();
               services.AddTransient<ExportWindow>();
               services.AddScoped<ExportViewModel>();
               services.AddTransient<AddPresetWindow>();
               services.AddScoped<AddPresetViewModel>();
               services.AddTransient<PromptFillWindow>();
               services.AddScoped<PromptFillViewModel>();

               // WebWindows
               services.AddTransient<WebWindowViewModel>();
               services.AddTransient<WebWindow>();

               // LoginPages
               services.AddTransient<LoginWindow>();
               services.AddTransient<RegisterWindow>();
               services.AddTransient<SplashWindow>();
               services.AddScoped<LoginPage>();
               services.AddScoped<ConfirmEmailPage>();
               services.AddScoped<ResetPasswordPage>();
               services.AddScoped<ForgotPasswordPage>();

               services.AddScoped<LoginWindowViewModel>();
               services.AddScoped<LoginViewModel>();
               services.AddScoped<ConfirmEmailViewModel>();
               services.AddScoped<ResetPasswordViewModel>();
               services.AddScoped<ForgotPasswordViewModel>();
               services.AddScoped<RegisterViewModel>();

               services.AddScoped<SharedViewModel>();

               // A singleton, unlike the scoped prompt state beside it, so loading state is shared
               // across all scopes.
               services.AddSingleton<RendererLoadingState>();
               services.AddScoped<RendererPromptState>();

               services.AddScoped<RendererPage>();
               services.AddScoped<RendererMainViewModel>();
               services.AddScoped<PromptPresetsViewModel>();
               services.AddScoped<PromptViewModel>();
               services.AddScoped<LoadFileViewModel>();

               services.AddScoped<MediaNodeService>();
               services.AddScoped<BitmapNodeService>();
               services.AddScoped<DummyMediaNodeService>();
               services.AddScoped<GroupNodeService>();
               services.AddScoped<NodeEditorViewModel>();
               services.AddScoped<PreviewViewModel>();
               services.AddScoped<EnginesViewModel>();

               services.AddScoped<ToolsPage>();
               services.AddScoped<ToolsViewModel>();
               services.AddScoped<PanoramaToolViewModel>();
               services.AddScoped<PanoramaToolWindow>();

               services.AddScoped<HistoryPage>();
               services.AddScoped<HistoryViewModel>();
               services.AddScoped<HistoryDetailsPage>();
               services.AddScoped<HistoryDetailsViewModel>();

               services.AddScoped<OrganizationRoutingPage>();
               services.AddScoped<OrganizationMemberDetailsPage>();
               // Transient, so each member details page request gets a fresh view model even
               // though the page itself is scoped.
               services.AddTransient<OrganizationMemberDetailsViewModel>();
               services.AddScoped<OrganizationRoutingViewModel>();
               services.AddScoped<NoOrganizationViewModel>();
               services.AddScoped<OrganizationAdminViewModel>();
               // Transient, so each resolution yields a new dialog view model with no state left
               // from earlier purchases.
               services.AddTransient<PurchaseCreditsDialogViewModel>();

               services.AddScoped<AccountPage>();
               services.AddScoped<SecurityPage>();

               services.AddScoped<CheckoutSessionPage>();
               services.AddScoped<CustomerPortalSessionPage>();
               services.AddScoped<ChangeSubscriptionPlanPage>();

               services.AddScoped<SettingsPage>();
               services.AddScoped<SettingsViewModel>();
               // The window is scoped but its view model is transient, so each resolution of the
               // view model creates a new one.
               services.AddScoped<PluginsInstallWindow>();
               services.AddTransient<PluginsInstallViewModel>();
               
               services.AddScoped<AccountViewModel>();
               services.AddScoped<SecurityViewModel>();
               services.AddScoped<CheckoutSessionViewModel>();
               services.AddScoped<CustomerPortalSessionViewModel>();

                services.AddScoped<TutorialPage>();
               services.AddScoped<TutorialViewModel>();
               services.AddScoped<ContactPage>();
               services.AddScoped<ContactViewModel>();

               services.AddScoped<ProjectsPage>();
               services.AddScoped<ProjectsViewModel>();
               services.AddScoped<CloudProjectsViewModel>();
               // Transient, so the examples list is rebuilt for each consumer, unlike the scoped
               // cloud projects view model.
               services.AddTransient<ProjectsExamplesViewModel>();
               services.AddTransient<StartupProjectWindow>();
               services.AddScoped<StartupProjectWindowViewModel>();

               // Announcement
               services.AddTransient<AnnouncementWindow>();
               services.AddScoped<AnnouncementWindowViewModel>();

               // Singleton, so the UiState property and every consumer share one instance.
               services.AddSingleton<UiState>();
               services.AddSingleton<IProcessingWindowService, ProcessingWindowService>();
               services.AddSingleton<IPluginsService, PluginsService>();

               // Invoked last, so its registrations can override everything above.
               configureServices?.Invoke(context, services);
           }).
           Build();

            // Assigned only after Build succeeds. If configuration or registration throws, the
            // static logger stays null.
            logger = _host.Services.GetRequiredService<ILogger<App>>();
        }

        /// <summary>
        /// Registers the application services that windows, pages and hosted services depend on.
        /// </summary>
        private static void RegisterApplicationServices(IServiceCollection services)
        {
            services.AddSingleton<RalroVelProtocolActivation>();
            services.AddSingleton<ApplicationUpdateManager>();
            services.AddScoped<MediaTransfer>();
            services.AddSingleton<IWindowService, WindowService>();
            services.AddSingleton<IVideoConverterPluginService, VideoConverterPluginService>();
            services.AddSingleton<IVideoEditorWindowService, VideoEditorWindowService>();
            services.AddSingleton<ScreenRecordingWindowService>();
            // Forwards the interface to the concrete singleton above, so the interface and the
            // hosted service both resolve to one object.
            services.AddSingleton<IScreenRecordingWindowService>(provider => provider.GetRequiredService<ScreenRecordingWindowService>());
            services.AddScoped<IThemeService, ThemeService>();
            services.AddScoped<ITaskBarService, TaskBarService>();
            // PageService supplies page instances to the WPF UI navigation view through the
            // container.
            services.AddScoped<INavigationViewPageProvider, PageService>();

            // https://wpfui.lepo.co/getting-started/#service-registration
            // Services Are Required for NavigationView, ContentDialog, and Snackbar and needs to be added manually
            services.AddScoped<INavigationService, NavigationService>();
            // Snackbar and content dialog services are singletons, while the navigation service is
            // scoped.
            services.AddSingleton<ISnackbarService, AppSnackbarService>();
            services.AddSingleton<IContentDialogService, ContentDialogService>();
            
            services.AddSingleton<IContentDialogManager, ContentDialogManager>();
            services.AddSingleton<IAppMessageBoxService, AppMessageBoxService>();
            services.AddSingleton<ICadProcessService, CadProcessService>();
            services.AddScoped<ICustomPageNavigation, CustomPageNavigation>();
            services.AddScoped<IPdfGenerationService, PdfGenerationService>();
            services.AddScoped<IProjectLocalService, ProjectLocalService>();
            services.AddScoped<IProjectCloudService, ProjectCloudService>();
            services.AddScoped<ICloudProjectShareDialogService, CloudProjectShareDialogService>();
            services.AddScoped<ICloudProjectDetailsDialogService, CloudProjectDetailsDialogService>();
            services.AddScoped<ProjectManagerBaseService>();
            // Forwards to the scoped concrete service, so within one scope IProjectManagerService
            // and ProjectManagerBaseService are the same instance.
            services.AddScoped<IProjectManagerService>(provider => provider.GetRequiredService<ProjectManagerBaseService>());
            services.AddScoped<IProjectServiceFactory, ProjectServiceFactory>();
            services.AddSingleton<ISessionResetService, SessionResetService>();
            services.AddSingleton<SignOutNotice>();
            services.AddScoped<SessionSignOutService>();
            services.AddScoped<SessionSignOutCoordinator>();
            services.AddScoped<ApplicationStatusService>();
            services.AddScoped<PromptPresetService>();

            services.AddSingleton<IUiPulseService, UiPulseService>();

            services.AddSingleton<IAppLaunchStateService, AppLaunchStateService>();
            services.AddSingleton<IAnnouncementStateStore, AnnouncementStateStore>();
            services.AddAnnouncementPageDefinitions();
            services.AddSingleton<IAnnouncementService, AnnouncementService>();

            // Registers FilesSaver as a typed client: it is transient and receives an HttpClient
            // from the factory for each resolution.
            services.AddHttpClient<IFilesSaver, FilesSaver>();
            services.AddSingleton<IClipboardImagePasteService, ClipboardImagePasteService>();
            services.AddScoped<IUnwatchedService, UnwatchedService>();

            // The generation service and most presenters are scoped, but the painter presenter is
            // a singleton shared by all scopes.
            services.AddScoped<IGenerationService, GenerationService>();
            services.AddScoped<IGenerationNodePresenterService, GenerationNodePresenterService>();
            services.AddScoped<IGenerationToolPresenterService, GenerationToolPresenterService>();
            services.AddSingleton<IGenerationPainterPresenterService, GenerationPainterPresenterService>();
            services.AddScoped<IGenerationHistoryPresenterService, GenerationHistoryPresenterService>();

            services.AddScoped<GenerationNodeStartService>();
            services.AddScoped<GenerationPainterStartService>();

            services.AddScoped<IPresentationModeService, PresentationModeService>();
        }

        /// <summary>
        /// Startup handler. async void is used because the event signature returns void.
        /// </summary>
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            // A zero timeout means the test never blocks. It returns true when this thread already
            // owns the mutex from the field initializer and false when another process holds it.
            _ownsAppMutex = appMutex.WaitOne(TimeSpan.Zero, true);
            if (!_ownsAppMutex)
            {
                // A secondary instance only forwards its argument. It never starts the host or
                // installs exception handlers, and it shuts down right after.
                await HandleStartupFile(e, isPrimaryInstance: false);
                Shutdown();
                return;
            }

            // Handlers are installed only in the primary instance, before the host and its hosted
            // services start.
            ConfigureExceptionHandling();
            await HandleStartupFile(e, isPrimaryInstance: true);
        }

        /// <summary>
        /// Protocol arguments are checked first. For the primary instance the host is started even
        /// when a protocol URI was handled.
        /// </summary>
        private async Task HandleStartupFile(StartupEventArgs e, bool isPrimaryInstance)
        {
            var protocolActivation = Services.GetRequiredService<RalroVelProtocolActivation>();
            // The arguments are passed along with the instance role, so the protocol handler knows
            // whether it runs in the primary process.
            var isProtocolActivation = protocolActivation.TryHandleStartupArguments(e.Args, isPrimaryInstance);

            if (isPrimaryInstance)
            {
                // Starts every hosted service in registration order. Per the comment below, this
                // is where the login window appears when there is no valid session.
                await _host.StartAsync();
            }

            // A handled protocol activation ends here, so its arguments are never treated as file
            // paths.
            if (isProtocolActivation)
            {
                return;
            }

            try
            {
                // Takes the first argument that ends in .vm (case-insensitive) or is a supported
                // image path; other arguments are ignored. For example, with args ["--x",
                // "C:\p\scene.VM"] the second one is picked.
                var startupFile = e.Args?.FirstOrDefault(argument =>
                    argument.EndsWith(".vm", StringComparison.OrdinalIgnoreCase) ||
                    FileExtensions.IsSupportedInputImageFilePath(argument));
                if (string.IsNullOrWhiteSpace(startupFile))
                {
                    if (!isPrimaryInstance)
                    {
                        // A secondary instance with no file still sends a pipe message, carrying
                        // an empty path.
                        ExternalApiNamedPipeClient.SendOpenFile(string.Empty);
                    }
                    return;
                }

                // The path is made absolute with this process's working directory before it is
                // sent, because the primary instance may run from a different directory.
                var fullPath = Path.GetFullPath(startupFile);
                if (!isPrimaryInstance)
                {
                    ExternalApiNamedPipeClient.SendOpenFile(fullPath);
                    return;
                }

                // The host start showed the login window when there is no valid session; the file
                // is then not opened, so the main window never replaces the login.
                if (!_host.Services.GetRequiredService<IJwtManager>().HasValidToken())
                {
                    logger?.LogInformation("Startup file {Path} not opened: the user must sign in first.", fullPath);
                    return;
                }

                // Both branches navigate to RendererPage first and differ only in the message type
                // they send.
                if (FileExtensions.IsSupportedInputImageFilePath(fullPath))
                {
                    _host.Services.GetRequiredService<IWindowService>()
                        .RedirectToMain(typeof(RendererPage));
                    // The message goes out after navigation, so recipients registered while the
                    // page is shown can receive it. WeakReferenceMessenger delivers synchronously,
                    // so a recipient not yet registered misses it.
                    WeakReferenceMessenger.Default.Send(new PipeOpenImageFileMessage(fullPath));
                }
                else
                {
                    _host.Services.GetRequiredService<IWindowService>()
                        .RedirectToMain(typeof(RendererPage));
                    WeakReferenceMessenger.Default.Send(new PipeOpenWorkspaceMessage(fullPath));
                }
            }
            catch (Exception exception)
            {
                // A failure here is only logged. Startup continues with the host already running.
                logger?.LogError(exception, "Error while handling a startup file argument.");
            }
        }

        /// <summary>
        /// The mutex is released before the first await, so the call still runs on the thread that
        /// owns it, as ReleaseMutex requires.
        /// </summary>
        private async void OnExit(object sender, ExitEventArgs e)
        {
            if (_ownsAppMutex)
            {
                appMutex.ReleaseMutex();
            }
            // Stops the hosted services, then disposes the host and its container.
            await _host.StopAsync();
            _host.Dispose();
        }

        /// <summary>
        /// Hooks the process-wide exception sources. Every handler logs through the static logger.
        /// </summary>
        private void ConfigureExceptionHandling()
        {
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Windows Forms dialogs (folder picker, screens) report their thread's exceptions here.
            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
        }

        /// <summary>
        /// Handled is set first, so even cancellations and errors the user chooses to continue past
        /// do not end the dispatcher.
        /// </summary>
        private void App_OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;

            // Task and operation cancellations are dropped silently, without a log entry or a
            // dialog.
            if (e.Exception is TaskCanceledException or OperationCanceledException)
                return;
            logger?.LogError(e.Exception, "Unhandled exception");

            // Shows the exception message, plus the inner exception's message when there is one.
            // Answering No shuts the application down; Yes keeps it running.
            if (MessageBox.Show($"An application error occurred.\nPlease check whether your data is correct and repeat the action. If this error occurs again there seems to be a more serious malfunction in the application, and you better close it.\n\nError:{e.Exception.Message + (e.Exception.InnerException != null ? "\n" + e.Exception.InnerException.Message : null)}\n\nDo you want to continue?\n(If you click \"Yes\" you will continue with your work, if you click \"No\" the application will close)",
                    "Application Error", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
            {
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Runtime-level exceptions cannot be marked handled here. The handler only logs them and
        /// notes whether the process is terminating.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            logger?.LogError((Exception)e.ExceptionObject, "AppDomain UnhandledException");

            if (e.IsTerminating)
            {
                logger?.LogInformation("This is a terminating exception");
            }
        }

        /// <summary>
        /// Logs Windows Forms thread exceptions without showing a dialog.
        /// </summary>
        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            logger?.LogError(e.Exception, "ThreadException WindowsForms");
        }

        /// <summary>
        /// Logs faults from tasks whose exceptions were never awaited or read, then marks them
        /// observed so they are not escalated.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            logger?.LogError(e.Exception, "TaskScheduler Unobserved exception");
            e.SetObserved();
        }
    }
}
