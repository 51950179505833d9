using System.Runtime.CompilerServices;
using NodeEditor.UserControls;
using NodeEditor.ViewModels.Common;

namespace NodeEditor.Wpf.Debugging;

/// <summary>
/// Represents the view model for controlling debug visualization features in a node editor, such as toggling the
/// visibility of connections, ports, and images.
/// </summary>
/// <remarks>This class is typically used to expose commands and properties that allow users to selectively hide
/// or show different elements of the node editor for debugging or presentation purposes. All features are designed for
/// development and diagnostics, not for end-user workflows.</remarks>
public sealed class EditorDebugViewModel : BaseViewModel
{
    /// <summary>
    /// Return a per-editor debug session, creating one on the first call.
    /// </summary>
    /// <param name="editor">The editor instance.</param>
    /// <returns>A new or existing <see cref="EditorDebugViewModel"/>.</returns>
    public static EditorDebugViewModel ForEditor(EditorControl editor) =>
        Sessions.GetValue(editor, control => new(control));
    /// <summary>
    /// One rendering instance per session; the view model keeps only the flags and forwards them.
    /// </summary>
    private readonly EditorDebugRendering _rendering;
    private bool _hideConnections, _hidePorts, _hideImages;
    /// <summary>
    /// Restore the original bindings and effects.
    /// </summary>
    public RelayCommand RestoreAllCommand { get; }
    private EditorDebugViewModel(EditorControl editor)
    {
        _rendering = new(editor);
        RestoreAllCommand = new(() =>
        {
            // Clearing all flags makes the next pass restore every override; property change
            // notices are raised by hand because the fields were set directly.
            _hideConnections = _hidePorts = _hideImages = false;
            Apply(); OnPropertyChanged(nameof(HideConnections));
            OnPropertyChanged(nameof(HidePorts)); OnPropertyChanged(nameof(HideImages));
        });
    }
    /// <summary>
    /// Whether hide connections.
    /// </summary>
    public bool HideConnections { get => _hideConnections; set { if (SetProperty(ref _hideConnections, value)) Apply(); } }
    /// <summary>
    /// Whether hide ports.
    /// </summary>
    public bool HidePorts { get => _hidePorts; set { if (SetProperty(ref _hidePorts, value)) Apply(); } }
    /// <summary>
    /// Whether hide images.
    /// </summary>
    public bool HideImages { get => _hideImages; set { if (SetProperty(ref _hideImages, value)) Apply(); } }
    private void Apply() => _rendering.SetLayers(HideConnections, HidePorts, HideImages);
    /// <summary>
    /// Keyed weakly by editor, so a session does not keep a closed editor alive.
    /// </summary>
    private static readonly ConditionalWeakTable<EditorControl, EditorDebugViewModel> Sessions = new();
}
