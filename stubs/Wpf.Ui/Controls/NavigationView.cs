// Stand-in for WPF-UI 4.x (not served here): the navigation view of the main window, its items and
// its breadcrumb. A menu of items on the left; choosing one shows the page the page provider gives
// for its TargetPageType. Its look is in Resources/Controls.xaml.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.Controls;

public interface INavigationViewItem
{
    /// <summary>The page shown when the item is chosen.</summary>
    Type? TargetPageType { get; }

    bool IsActive { get; set; }
}

public interface INavigationView
{
    INavigationViewItem? SelectedItem { get; }

    void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider);

    bool Navigate(Type pageType, object? dataContext = null);

    bool NavigateWithHierarchy(Type pageType, object? dataContext = null);

    bool GoBack();
}

public class NavigationViewItem : ButtonBase, INavigationViewItem
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty TargetPageTypeProperty =
        DependencyProperty.Register(nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty InfoBadgeProperty =
        DependencyProperty.Register(nameof(InfoBadge), typeof(InfoBadge), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }

    public InfoBadge? InfoBadge
    {
        get => (InfoBadge?)GetValue(InfoBadgeProperty);
        set => SetValue(InfoBadgeProperty, value);
    }

    /// <summary>Set while the item's page is the one shown.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
}

/// <summary>Shows the titles of the pages from the chosen item down to the current one.</summary>
public class BreadcrumbBar : ItemsControl
{
    static BreadcrumbBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(BreadcrumbBar), new FrameworkPropertyMetadata(typeof(BreadcrumbBar)));
    }
}

public class NavigationView : Control, INavigationView
{
    public static readonly DependencyProperty MenuItemsSourceProperty =
        DependencyProperty.Register(nameof(MenuItemsSource), typeof(IEnumerable), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty FooterMenuItemsSourceProperty =
        DependencyProperty.Register(nameof(FooterMenuItemsSource), typeof(IEnumerable), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    public static readonly DependencyProperty ContentOverlayProperty =
        DependencyProperty.Register(nameof(ContentOverlay), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    private readonly List<(Type PageType, object? DataContext)> _journal = new();
    private readonly ObservableCollection<string> _breadcrumbs = new();
    private INavigationViewPageProvider? _pageProvider;
    private ContentPresenter? _pagePresenter;
    private object? _currentPage;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    public NavigationView()
    {
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClicked));
    }

    public event TypedEventHandler<NavigationView, RoutedEventArgs>? SelectionChanged;

    public IEnumerable? MenuItemsSource
    {
        get => (IEnumerable?)GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public IEnumerable? FooterMenuItemsSource
    {
        get => (IEnumerable?)GetValue(FooterMenuItemsSourceProperty);
        set => SetValue(FooterMenuItemsSourceProperty, value);
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>Drawn over the page (the app puts its snackbar presenter here).</summary>
    public object? ContentOverlay
    {
        get => GetValue(ContentOverlayProperty);
        set => SetValue(ContentOverlayProperty, value);
    }

    public INavigationViewItem? SelectedItem { get; private set; }

    public void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider)
    {
        _pageProvider = navigationViewPageProvider ?? throw new ArgumentNullException(nameof(navigationViewPageProvider));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _pagePresenter = GetTemplateChild("PART_Page") as ContentPresenter;
        if (_pagePresenter is not null)
        {
            _pagePresenter.Content = _currentPage;
        }
        if (Header is BreadcrumbBar breadcrumbBar && breadcrumbBar.ItemsSource is null)
        {
            breadcrumbBar.ItemsSource = _breadcrumbs;
        }
    }

    /// <summary>Shows the page as a top-level page and selects the menu item that targets it.</summary>
    public bool Navigate(Type pageType, object? dataContext = null)
    {
        ArgumentNullException.ThrowIfNull(pageType);
        var page = ShowPage(pageType, dataContext);

        _journal.Clear();
        _journal.Add((pageType, dataContext));
        _breadcrumbs.Clear();

        var item = FindItem(pageType);
        _breadcrumbs.Add(item is ContentControl { Content: string title } ? title : PageTitle(page, pageType));
        Select(item);
        return true;
    }

    /// <summary>Shows the page below the current one; the selected item stays and GoBack returns.</summary>
    public bool NavigateWithHierarchy(Type pageType, object? dataContext = null)
    {
        ArgumentNullException.ThrowIfNull(pageType);
        var page = ShowPage(pageType, dataContext);
        _journal.Add((pageType, dataContext));
        _breadcrumbs.Add(PageTitle(page, pageType));
        return true;
    }

    /// <summary>Returns to the page shown before the current one.</summary>
    public bool GoBack()
    {
        if (_journal.Count < 2)
            return false;

        _journal.RemoveAt(_journal.Count - 1);
        _breadcrumbs.RemoveAt(_breadcrumbs.Count - 1);
        var (pageType, dataContext) = _journal[^1];
        ShowPage(pageType, dataContext);
        if (_journal.Count == 1)
        {
            Select(FindItem(pageType));
        }
        return true;
    }

    private object ShowPage(Type pageType, object? dataContext)
    {
        var page = (_pageProvider is not null ? _pageProvider.GetPage(pageType) : Activator.CreateInstance(pageType))
                   ?? throw new ArgumentException($"The page of type '{pageType.FullName}' could not be found.", nameof(pageType));

        if (dataContext is not null && page is FrameworkElement element)
        {
            element.DataContext = dataContext;
        }

        _currentPage = page;
        if (_pagePresenter is not null)
        {
            _pagePresenter.Content = page;
        }
        return page;
    }

    private void OnItemClicked(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
        {
            Navigate(pageType);
        }
    }

    private INavigationViewItem? FindItem(Type pageType)
        => AllItems().FirstOrDefault(item => item.TargetPageType == pageType);

    private IEnumerable<INavigationViewItem> AllItems()
        => (MenuItemsSource?.OfType<INavigationViewItem>() ?? Enumerable.Empty<INavigationViewItem>())
            .Concat(FooterMenuItemsSource?.OfType<INavigationViewItem>() ?? Enumerable.Empty<INavigationViewItem>());

    private void Select(INavigationViewItem? item)
    {
        foreach (var other in AllItems())
        {
            other.IsActive = ReferenceEquals(other, item);
        }

        if (ReferenceEquals(SelectedItem, item))
            return;
        SelectedItem = item;
        SelectionChanged?.Invoke(this, new RoutedEventArgs());
    }

    private static string PageTitle(object page, Type pageType)
        => page is Page { Title: { Length: > 0 } title }
            ? title
            : pageType.Name.EndsWith("Page", StringComparison.Ordinal) ? pageType.Name[..^4] : pageType.Name;
}
