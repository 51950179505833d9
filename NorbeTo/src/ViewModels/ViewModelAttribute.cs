/*
 * Marker attribute for properties: it has no members, applies once per property and is not
 * inherited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.ViewModels;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public class ViewModelAttribute : Attribute
{
}
