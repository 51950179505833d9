// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): the behaviour base classes the app's
// Behaviours/*Behavior.cs derive from. Written from those callers.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors;

/// <summary>
/// A behaviour attached to one element. A Freezable, so that bindings on its own dependency
/// properties see the element's DataContext once it sits in <see cref="Interaction"/>'s collection.
/// </summary>
public abstract class Behavior : Animatable
{
    private readonly Type _associatedType;

    internal Behavior(Type associatedType)
    {
        _associatedType = associatedType;
    }

    /// <summary>The element this behaviour is attached to, or null before it is attached.</summary>
    protected DependencyObject? AssociatedObjectCore { get; private set; }

    internal void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObjectCore))
            return;
        if (AssociatedObjectCore is not null)
            throw new InvalidOperationException("The behavior is already attached to another element.");
        if (!_associatedType.IsInstanceOfType(dependencyObject))
            throw new InvalidOperationException($"{GetType().Name} can only be attached to a {_associatedType.Name}.");

        WritePreamble();
        AssociatedObjectCore = dependencyObject;
        WritePostscript();
        OnAttached();
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
}

/// <summary>A behaviour for elements of type <typeparamref name="T"/>.</summary>
public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected Behavior() : base(typeof(T))
    {
    }

    protected T AssociatedObject => (T)AssociatedObjectCore!;
}
