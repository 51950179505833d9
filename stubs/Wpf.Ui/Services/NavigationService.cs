// Stand-in for WPF-UI 4.x (not served here): the navigation service the view models use, which
// navigates the main window's NavigationView, and the window interface the main window implements.
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface INavigationService
{
    void SetNavigationControl(INavigationView navigation);

    bool Navigate(Type pageType);

    bool NavigateWithHierarchy(Type pageType);

    bool NavigateWithHierarchy(Type pageType, object? dataContext);

    bool GoBack();
}

public class NavigationService : INavigationService
{
    private INavigationView? _navigation;

    public void SetNavigationControl(INavigationView navigation)
    {
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
    }

    public bool Navigate(Type pageType) => Navigation.Navigate(pageType);

    public bool NavigateWithHierarchy(Type pageType) => Navigation.NavigateWithHierarchy(pageType);

    public bool NavigateWithHierarchy(Type pageType, object? dataContext) => Navigation.NavigateWithHierarchy(pageType, dataContext);

    public bool GoBack() => Navigation.GoBack();

    private INavigationView Navigation
        => _navigation ?? throw new InvalidOperationException("The navigation control is not set.");
}

public interface INavigationWindow
{
    INavigationView GetNavigation();

    bool Navigate(Type pageType);

    void SetPageService(INavigationViewPageProvider navigationViewPageProvider);

    void ShowWindow();

    void CloseWindow();
}
