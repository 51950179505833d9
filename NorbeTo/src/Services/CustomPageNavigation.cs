using System.Windows;
using System.Windows.Controls;
using NorbeTo.ViewModels;
using Wpf.Ui.Abstractions;

namespace NorbeTo.Services;

/// <summary>
/// Implementation of <see cref="ICustomPageNavigation" /> based on Control used as a container.
/// </summary>
public class CustomPageNavigation : ICustomPageNavigation
{
    private readonly INavigationViewPageProvider _pageService;
    private ContentControl? area;

    public CustomPageNavigation(INavigationViewPageProvider pageService)
    {
        _pageService = pageService ?? throw new ArgumentNullException(nameof(pageService));
    }

    /// <summary>
    /// Sets the content.
    /// Calling this method is necessary before performing navigation.
    /// </summary>
    public void SetContentArea(ContentControl contentControl)
    {
        ArgumentNullException.ThrowIfNull(contentControl);

        area = contentControl;
    }

    /// <summary>
    /// Constructs the new page and sets it into the content control.
    /// </summary>
    public void Navigate(Type pageType, object? parameter = null)
    {
        // get the page from the dependency injection
        object page = _pageService.GetPage(pageType) 
                      ?? throw new ArgumentException($"Can't find a page of type '{pageType.FullName}'");

        // A page that resolves but is not a FrameworkElement is rejected with the same message as
        // a missing one.
        FrameworkElement pageElement = page as FrameworkElement
                                       ?? throw new ArgumentException($"Can't find a page of type '{pageType.FullName}'");
        
        // Checked after resolving, so the page is already constructed when an unset area throws.
        if (area == null)
        {
            throw new InvalidOperationException("Content area is not set");
        }
        
        // The parameter reaches the view model before the page is shown; a null parameter is never
        // passed on.
        if (parameter != null && pageElement.DataContext is IParameterReceiver receiver)
        {
            receiver.ReceiveParameter(parameter);
        }

        area.Content = pageElement;
    }
}
