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

/// <summary>The behaviours of one element; each one added is attached to it.</summary>
public sealed class BehaviorCollection : FreezableCollection<Behavior>
{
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
            behavior.Attach(associatedObject);
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (AssociatedObject is null)
            return;
        foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
        {
            behavior.Attach(AssociatedObject);
        }
    }

    protected override Freezable CreateInstanceCore() => new BehaviorCollection();
}
