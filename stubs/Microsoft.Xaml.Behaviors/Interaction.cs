// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): the attached collection that XAML
// uses as <b:Interaction.Behaviors> to attach behaviours to an element.
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
    // Registered under another name than "Behaviors", so XAML always goes through GetBehaviors
    // and adds to the collection instead of replacing it.
    private static readonly DependencyProperty BehaviorsProperty =
        DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);

        if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection();
            obj.SetValue(BehaviorsProperty, behaviors);
            behaviors.Attach(obj);
        }

        return behaviors;
    }
}

/// <summary>The behaviours of one element; each one added is attached to it, each one removed is detached.</summary>
public sealed class BehaviorCollection : FreezableCollection<Behavior>
{
    private readonly List<Behavior> _attached = new();

    public BehaviorCollection()
    {
        ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
    }

    private DependencyObject? AssociatedObject { get; set; }

    internal void Attach(DependencyObject associatedObject)
    {
        AssociatedObject = associatedObject;
        foreach (var behavior in this)
        {
            AttachItem(behavior);
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var behavior in _attached.ToList())
            {
                DetachItem(behavior);
            }
            foreach (var behavior in this)
            {
                AttachItem(behavior);
            }
            return;
        }

        foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
        {
            DetachItem(behavior);
        }
        foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
        {
            AttachItem(behavior);
        }
    }

    private void AttachItem(Behavior behavior)
    {
        if (AssociatedObject is null || _attached.Contains(behavior))
            return;
        behavior.Attach(AssociatedObject);
        _attached.Add(behavior);
    }

    private void DetachItem(Behavior behavior)
    {
        if (_attached.Remove(behavior))
            behavior.Detach();
    }

    protected override Freezable CreateInstanceCore() => new BehaviorCollection();
}
