/*
 * Wraps engine categories and roles as bindable option items: the ObservableProperty fields
 * generate change-notifying properties for selection, enablement, visibility and tooltip text,
 * while the wrapped enum value stays fixed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ClientConfiguration.Enums;
using System.Diagnostics.CodeAnalysis;

namespace NorbeTo.ViewModels.Renderer;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public partial class EngineCategoryOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string? _disabledTooltip;

    public EngineCategoryOption(EngineCategory category)
    {
        Category = category;
    }

    /// <summary>
    /// Set once in the constructor, so only the flags and tooltip around it ever change.
    /// </summary>
    public EngineCategory Category { get; }
}

[SuppressMessage("ReSharper", "InconsistentNaming")]
public partial class EngineRoleOption : ObservableObject
{
    /// <summary>
    /// Roles start visible until something sets IsVisible to false.
    /// </summary>
    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private string? _disabledTooltip;

    public EngineRoleOption(EngineRole role)
    {
        Role = role;
    }

    public EngineRole Role { get; }
}
