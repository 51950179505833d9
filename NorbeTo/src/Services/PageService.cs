/*
 * Resolves navigation pages from the dependency-injection container: the generic GetPage first
 * checks that the type is a WPF FrameworkElement, while the interface method passes any type
 * straight through.
 */
using System.Windows;
using Wpf.Ui.Abstractions;

namespace NorbeTo.Services;

public class PageService : INavigationViewPageProvider
{
    private readonly IServiceProvider _serviceProvider;

    public PageService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public T? GetPage<T>()
        where T : class
    {
        if (!typeof(FrameworkElement).IsAssignableFrom(typeof(T)))
        {
            throw new InvalidOperationException("The page should be a WPF control.");
        }

        return (T?)_serviceProvider.GetService(typeof(T));
    }
    
    /// <summary>
    /// Yields null when the provider has no registration for pageType.
    /// </summary>
    object? INavigationViewPageProvider.GetPage(Type pageType) => _serviceProvider.GetService(pageType); 

}
