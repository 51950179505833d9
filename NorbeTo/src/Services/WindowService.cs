using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core;
using NorbeTo.Core.Services;
using NorbeTo.Messages;
using NorbeTo.ViewModels;
using NorbeTo.Views.Pages;
using NorbeTo.Views.Windows;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace NorbeTo.Services
{
    /// <summary>
    /// Tracks one "current" top-level window and swaps it out; all methods that touch WPF windows
    /// expect to run on the UI thread.
    /// </summary>
    public class WindowService : IWindowService
    {
        private readonly IServiceProvider _serviceProvider;

        public WindowService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Window? CurrentWindow { get; private set; } = null;

        /// <summary>
        /// Returns the current window untouched when it already has type T, so the view-model
        /// parameter is ignored in that case.
        /// </summary>
        public T ReplaceWindow<T>(object? viewModelParameter = null, bool showAsDialog = false) where T : Window, IAppWindow
        {
            if (CurrentWindow is not null && CurrentWindow.GetType() == typeof(T))
                return (T)CurrentWindow;

            // The new window is built before the old one closes, so a failure in creation leaves
            // the current window open.
            var window = GetWindow<T>(viewModelParameter);

            CurrentWindow?.Close();
            CurrentWindow = window;

            // With showAsDialog, ShowDialog blocks until the window closes, so the method only
            // returns after that.
            if (showAsDialog)
                CurrentWindow.ShowDialog();
            else
                CurrentWindow.Show();

            return window;
        }

        public void RedirectToEmailConfirmation(string email, string codeResendToken)
        {
            // Runs synchronously on the UI dispatcher so callers on background threads can
            // redirect safely.
            ExecuteOnDispatcher(() =>
            {
                var window = ReplaceWindow<LoginWindow>();
                window.ConfirmEmailViewModel.ReceiveParameter(new ConfirmEmailViewModel.Params { Email = email, CodeResendToken = codeResendToken });
                window.NavigateToEmailConfirmation();
            });
        }

        public void RedirectToLogin()
        {
            ExecuteOnDispatcher(() => ReplaceWindow<LoginWindow>().NavigateToLogin());
        }

        public void RedirectToMain(Type pageType)
        {
            ExecuteOnDispatcher(() => ReplaceWindow<MainWindow>().Navigate(pageType));
        }

        public void RedirectToMain() => RedirectToMain(typeof(RendererPage));

        private T GetWindow<T>(object? viewModelParameter = null) where T : Window, IAppWindow
        {
            // Each window gets its own DI scope, so scoped services live exactly as long as that
            // window.
            var scope = _serviceProvider.CreateScope();
            var window = scope.ServiceProvider.GetRequiredService<T>();
            window.ServiceScope = scope;

            // The scope is disposed only when the window closes; a window never closed keeps its
            // scoped services alive.
            window.Closed += (s, e) => scope.Dispose();

            if (viewModelParameter is not null)
            {
                // A parameter given to a window whose view model cannot receive one is an error,
                // not silently dropped.
                if (window.DataContext is IParameterReceiver receiver)
                    receiver.ReceiveParameter(viewModelParameter);
                else
                    throw new InvalidOperationException("Window ViewModel does not implement a 'IParameterReceiver' interface");
            }

            return window;
        }

        private void ExecuteOnDispatcher(Action action, DispatcherPriority priority = DispatcherPriority.Background)
        {
            Application.Current.Dispatcher.Invoke(action, priority);
        }

        /// <summary>
        /// Opens window and ensures that only one instance of it exists.
        /// If window of the same type is already open and visible, restores and activates it.
        /// If window of the same type is open but hidden, shows it again.
        /// </summary>
        public T ShowSingleWindow<T>(bool showAsDialog = false) where T : Window, IAppWindow
        {
            return ShowSingleWindow<T>(null, showAsDialog);
        }

        public T ShowSingleWindow<T>(object? viewModelParameter, bool showAsDialog = false)
            where T : Window, IAppWindow
        {
            // Reuses an open window of the same type (or same URL for web windows) instead of
            // creating a second one.
            var window = FindExistingWindow<T>(viewModelParameter) ?? GetWindow<T>(viewModelParameter);

            if (showAsDialog)
            {
                // The modal overlay is only shown when the owner is the main window; other owners
                // get a plain window.
                var owner = Application.Current.MainWindow ?? CurrentWindow;
                if (owner is MainWindow mainWindow)
                {
                    if (window.Owner is null)
                        window.Owner = owner;

                    var viewModel = mainWindow.ViewModel;
                    // Skips hooking a second close handler when an overlay is already up, so a
                    // reused dialog does not stack handlers.
                    if (!viewModel.IsModalOverlayVisible)
                    {
                        viewModel.IsModalOverlayVisible = true;
                        window.Closed += (_, _) =>
                        {
                            viewModel.IsModalOverlayVisible = false;
                            owner.Activate();
                        };
                    }
                }
            }

            if (!window.IsVisible)
                window.Show();
            else
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                window.Activate();
            }

            return window;
        }

        private T? FindExistingWindow<T>(object? viewModelParameter) where T : Window, IAppWindow
        {
            // Web windows are matched by URL, case-insensitively, so different pages can be open
            // at once.
            if (typeof(T) == typeof(WebWindow) && viewModelParameter is string url)
                return Application.Current.Windows
                    .OfType<WebWindow>()
                    .FirstOrDefault(window => string.Equals(window.ViewModel.Url, url, StringComparison.OrdinalIgnoreCase)) as T;

            return Application.Current.Windows.OfType<T>().FirstOrDefault();
        }
    }
}
