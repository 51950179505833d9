// Stand-in for WPF-UI 4.x (not served here): the page provider the navigation view asks for pages.
namespace Wpf.Ui.Abstractions;

public interface INavigationViewPageProvider
{
    /// <summary>The page of the given type, or null when there is none.</summary>
    object? GetPage(Type pageType);
}

public static class NavigationViewPageProviderExtensions
{
    public static TPage? GetPage<TPage>(this INavigationViewPageProvider navigationViewPageProvider)
        where TPage : class
        => navigationViewPageProvider.GetPage(typeof(TPage)) as TPage;
}
