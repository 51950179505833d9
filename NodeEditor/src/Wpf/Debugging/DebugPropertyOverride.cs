/*
 * Captures a dependency property's local value, binding and effective value at construction, so
 * Apply can replace the value and Restore can return to that captured state.
 */
using System.Windows;
using System.Windows.Data;

namespace NodeEditor.Wpf.Debugging;

internal sealed class DebugPropertyOverride(DependencyObject target, DependencyProperty property)
{
    private readonly object? _localValue = target.ReadLocalValue(property);
    public BindingBase? Binding { get; } = BindingOperations.GetBindingBase(target, property);
    public object? OriginalValue { get; } = target.GetValue(property);
    public void Apply(object? value)
    {
        if (value is BindingBase binding) BindingOperations.SetBinding(target, property, binding);
        else target.SetValue(property, value);
    }
    public void Restore()
    {
        // An unset local value is cleared rather than set, so styles and inheritance supply the
        // value again.
        if (_localValue == DependencyProperty.UnsetValue) target.ClearValue(property);
        else if (Binding != null) BindingOperations.SetBinding(target, property, Binding);
        else target.SetValue(property, _localValue);
    }
}
