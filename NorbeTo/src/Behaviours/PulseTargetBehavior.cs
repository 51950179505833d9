/*
 * Registers its element with the app's IUiPulseService under Key while the element is loaded, and
 * unregisters it on unload or detach, so the service holds only elements that are in the tree. The
 * service is looked up from the running App's service provider on first use and then cached. A
 * failed lookup leaves it null, and the lookup is tried again on the next call.
 */
using System.Windows;
using Microsoft.Xaml.Behaviors;
using NorbeTo.Services.Pulse;

namespace NorbeTo.Behaviours;

public sealed class PulseTargetBehavior : Behavior<FrameworkElement>
{
    public object Key
    {
        get => GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(
            nameof(Key),
            typeof(object),
            typeof(PulseTargetBehavior),
            new PropertyMetadata(null));

    private IUiPulseService? _service;

    protected override void OnAttached()
    {
        base.OnAttached();

        AssociatedObject.Loaded += OnLoaded;
        AssociatedObject.Unloaded += OnUnloaded;

        // Loaded has already fired for an element that is loaded at attach time, so registration
        // happens here instead.
        if (AssociatedObject.IsLoaded)
        {
            RegisterNow();
        }
    }

    protected override void OnDetaching()
    {
        UnregisterNow();

        AssociatedObject.Loaded -= OnLoaded;
        AssociatedObject.Unloaded -= OnUnloaded;

        base.OnDetaching();
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => RegisterNow();
    private void OnUnloaded(object sender, RoutedEventArgs e) => UnregisterNow();

    private void RegisterNow()
    {
        // Without a key nothing is registered, so there is nothing to look up either.
        if (Key is null)
        {
            return;
        }

        _service ??= ResolveService();
        _service?.Register(Key, AssociatedObject);
    }

    private void UnregisterNow()
    {
        if (Key is null)
        {
            return;
        }

        _service ??= ResolveService();
        _service?.Unregister(Key, AssociatedObject);
    }

    private static IUiPulseService? ResolveService()
    {
        var app = Application.Current as App;
        if (app is null)
        {
            return null;
        }

        return app.Services.GetService(typeof(IUiPulseService)) as IUiPulseService;
    }
}
