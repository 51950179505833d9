/*
 * Edits one node without touching it until save. NodeDebugViewModel copies the node's fields into
 * its own properties. It wraps each port in a PortDebugViewModel that edits a cloned draft, and
 * wraps the payload in a PayloadDebugViewModel that edits it as JSON. TryApply runs every check
 * first: connection cleanup, enum values, payload, then each port's value. Only after all checks
 * pass does it write removals, changed fields, the payload and port changes. It then reloads all
 * three parts from the node, so later edits compare against the saved state.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using NodeEditor.Enums;
using NodeEditor.ViewModels;
using NodeEditor.ViewModels.Common;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.Wpf.Debugging;

public sealed class NodeDebugViewModel : BaseViewModel
{
    /// <summary>
    /// Originals of ports removed in the editor, kept until save. New ports have no original, so
    /// removing them only drops them from the list. TryApply empties this set after a successful
    /// save.
    /// </summary>
    private readonly HashSet<PortViewModel> _removedPorts = new();
    private readonly NodeViewModel _node;
    private readonly Func<Guid, bool> _isPortConnected;
    private readonly Action<Guid>? _disconnectPort;
    private string? _lastSavedAt;

    /// <summary>
    /// Snapshot taken by ReloadNodeFields. TryApply writes a field back only when the edited value
    /// differs from it, so untouched node fields are never reassigned.
    /// </summary>
    private string? _initialName;
    private string? _initialSubname;
    private NodeIcon _initialCenterIcon;
    private NodeBorderEffect _initialBorderEffect;
    private string? _initialImageUrl;
    private bool _initialIsProcessing;

    private string? _name;
    private string? _subname;
    private NodeIcon _centerIcon;
    private NodeBorderEffect _borderEffect;
    private string? _imageUrl;
    private bool _isProcessing;
    /// <summary>
    /// TryApply uses 0 for node fields, 1 for ports and 2 for the payload when it jumps to the
    /// section that failed validation.
    /// </summary>
    private int _selectedSectionIndex = 1;
    private PortDebugViewModel? _selectedPort;
    private string? _errorMessage;

    /// <summary>
    /// Every value of each enum, listed for the editor's selection lists.
    /// </summary>
    public static IReadOnlyList<NodeIcon> Icons { get; } = Enum.GetValues<NodeIcon>();
    public static IReadOnlyList<NodeBorderEffect> BorderEffects { get; } = Enum.GetValues<NodeBorderEffect>();
    public static IReadOnlyList<PortType> PortTypes { get; } = Enum.GetValues<PortType>();
    public static IReadOnlyList<PortDescription> PortDescriptions { get; } = Enum.GetValues<PortDescription>();
    public static IReadOnlyList<PortValueFormat> ValueFormats { get; } = Enum.GetValues<PortValueFormat>();

    public ObservableCollection<PortDebugViewModel> Ports { get; }
    public PayloadDebugViewModel Payload { get; }
    public RelayCommand AddInputPortCommand { get; }
    public RelayCommand AddOutputPortCommand { get; }
    public RelayCommand RemovePortCommand { get; }
    public RelayCommand RefreshDebugInfoCommand { get; }
    public bool CanEditName { get; }
    public bool CanEditCenterIcon { get; }
    public bool CanEditMedia { get; }

    public string? Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string? Subname
    {
        get => _subname;
        set => SetProperty(ref _subname, value);
    }

    public NodeIcon CenterIcon
    {
        get => _centerIcon;
        set => SetProperty(ref _centerIcon, value);
    }

    public NodeBorderEffect BorderEffect
    {
        get => _borderEffect;
        set => SetProperty(ref _borderEffect, value);
    }

    public string? ImageUrl
    {
        get => _imageUrl;
        set => SetProperty(ref _imageUrl, value);
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetProperty(ref _isProcessing, value);
    }

    public int SelectedSectionIndex
    {
        get => _selectedSectionIndex;
        set => SetProperty(ref _selectedSectionIndex, value);
    }

    public string DebugInfo => NodeDebugInfoFormatter.Build(_node);

    public PortDebugViewModel? SelectedPort
    {
        get => _selectedPort;
        set => SetProperty(ref _selectedPort, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// Queued removals take priority over the last-save message. For example, two queued ports give
    /// "Ports to remove on Save: 2…". Nothing raises change notices for this value on its own, so
    /// RemovePort and TryApply raise them after changing its inputs.
    /// </summary>
    public string SaveStatus => _removedPorts.Count switch
    {
        > 0 => $"Ports to remove on Save: {_removedPorts.Count}. Their connections will also be removed.",
        _ when _lastSavedAt is not null => $"Last saved at {_lastSavedAt}. You can keep editing.",
        _ => "Changes are applied only when you save."
    };

    public event EventHandler? Saved;

    /// <summary>
    /// Without isPortConnected, every port counts as unconnected. Without disconnectPort, TryApply
    /// refuses to remove any port that is connected.
    /// </summary>
    public NodeDebugViewModel(
        NodeViewModel node,
        Func<Guid, bool>? isPortConnected = null,
        Action<Guid>? disconnectPort = null)
    {
        _node = node ?? throw new ArgumentNullException(nameof(node));
        _isPortConnected = isPortConnected ?? (_ => false);
        _disconnectPort = disconnectPort;
        MediaNodeViewModel? media = node as MediaNodeViewModel;
        GroupNodeViewModel? group = node as GroupNodeViewModel;
        BitmapNodeViewModel? bitmap = node as BitmapNodeViewModel;
        ReloadNodeFields();
        // These flags match the cases in TryApply's switch: Name for media and group nodes,
        // CenterIcon for media and bitmap nodes, image and processing state for media nodes.
        CanEditName = media is not null || group is not null;
        CanEditCenterIcon = media is not null || bitmap is not null;
        CanEditMedia = media is not null;
        Payload = new PayloadDebugViewModel(node);
        // Existing ports are wrapped with isNew false, so each wrapper's Original is the live port
        // that Apply edits in place.
        Ports = new ObservableCollection<PortDebugViewModel>(node.Ports.Select(port => new PortDebugViewModel(port, false, _isPortConnected)));
        SelectedPort = Ports.FirstOrDefault();
        AddInputPortCommand = new RelayCommand(() => AddPort(PortType.Input));
        AddOutputPortCommand = new RelayCommand(() => AddPort(PortType.Output));
        RemovePortCommand = new RelayCommand(RemovePort, () => SelectedPort is not null);
        // DebugInfo is rebuilt on every read, so raising its change notice makes bindings call the
        // formatter again.
        RefreshDebugInfoCommand = new RelayCommand(() => OnPropertyChanged(nameof(DebugInfo)));
    }

    /// <summary>
    /// Reads fields through type casts, so fields a node type lacks become null, None or false.
    /// Each line sets both the edited value and its snapshot, so nothing counts as changed right
    /// after a load.
    /// </summary>
    private void ReloadNodeFields()
    {
        MediaNodeViewModel? media = _node as MediaNodeViewModel;
        GroupNodeViewModel? group = _node as GroupNodeViewModel;
        BitmapNodeViewModel? bitmap = _node as BitmapNodeViewModel;
        Name = _initialName = media?.Name ?? group?.Name;
        Subname = _initialSubname = media?.Subname ?? group?.Subname;
        CenterIcon = _initialCenterIcon = media?.CenterIcon ?? bitmap?.CenterIcon ?? NodeIcon.None;
        BorderEffect = _initialBorderEffect = _node.BorderEffect;
        ImageUrl = _initialImageUrl = media?.ImageUrl;
        IsProcessing = _initialIsProcessing = media?.IsProcessing ?? false;
    }

    private void AddPort(PortType type)
    {
        // Prefers a port of the same type as the template, then any port, then none. Adding an
        // output to a node that has only inputs therefore copies the first input's category and
        // icon.
        PortDebugViewModel? template = Ports.FirstOrDefault(port => port.Draft.Type == type) ?? Ports.FirstOrDefault();
        PortDebugViewModel port = new(new PortViewModel
        {
            Type = type,
            Category = template?.Draft.Category,
            Icon = template?.Draft.Icon ?? NodeIcon.Undefined,
            Description = type == PortType.Input ? PortDescription.Undefined : PortDescription.Stream
        }, true, _isPortConnected);
        // The port joins only this list. TryApply adds it to the node because its IsNew is true.
        Ports.Add(port);
        SelectedPort = port;
    }

    private void RemovePort()
    {
        if (SelectedPort is null) return;
        // The index is taken before removal so the neighbour can be selected. Removing index 2 of
        // 3 ports selects Math.Min(2, 1) = 1, the new last port. Removing the only port gives
        // Math.Min(0, -1) = -1, and ElementAtOrDefault then returns null.
        int removedIndex = Ports.IndexOf(SelectedPort);
        if (SelectedPort.Original is not null) _removedPorts.Add(SelectedPort.Original);
        Ports.Remove(SelectedPort);
        SelectedPort = Ports.ElementAtOrDefault(Math.Min(removedIndex, Ports.Count - 1));
        OnPropertyChanged(nameof(SaveStatus));
    }

    /// <summary>
    /// Returns false, sets ErrorMessage and switches to the failing section at the first failed
    /// check; no node data has been written at that point. The prepared list holds one value per
    /// entry of Ports, in the same order, and the apply loop reads it by index.
    /// </summary>
    public bool TryApply()
    {
        ErrorMessage = null;
        // A queued port blocks saving if either its own flag or the host callback reports it
        // connected, since it cannot be disconnected here.
        if (_disconnectPort is null && _removedPorts.Any(port => port.IsConnected || _isPortConnected(port.Id)))
        {
            SelectedSectionIndex = 1;
            ErrorMessage = "The host must provide connection cleanup before connected ports can be removed.";
            return false;
        }
        // Enum.IsDefined rejects values that are not named members of the enum. The icon is
        // checked only where it can be edited.
        if (CanEditCenterIcon && !Enum.IsDefined(CenterIcon))
        {
            SelectedSectionIndex = 0;
            ErrorMessage = "Choose a valid center icon.";
            return false;
        }
        if (!Enum.IsDefined(BorderEffect))
        {
            SelectedSectionIndex = 0;
            ErrorMessage = "Choose a valid border effect.";
            return false;
        }
        if (!Payload.TryPrepare(out object? payload, out string? payloadError))
        {
            SelectedSectionIndex = 2;
            ErrorMessage = payloadError;
            return false;
        }
        List<object?> prepared = new();
        foreach (PortDebugViewModel port in Ports)
        {
            // A live port that has left the node means the node changed while editing, so the
            // draft no longer matches it.
            if (port.Original is not null && !_node.Ports.Contains(port.Original))
            {
                SelectedSectionIndex = 1;
                SelectedPort = port;
                ErrorMessage = "A port was removed while this window was open. Reopen Debug info to reload the node.";
                return false;
            }
            if (!port.TryPrepareValue(out object? value, out string? error))
            {
                SelectedSectionIndex = 1;
                SelectedPort = port;
                ErrorMessage = $"Port {port.Draft.Id}: {error}";
                return false;
            }
            prepared.Add(value);
        }
        // Each port is disconnected before it leaves the node's port list.
        foreach (PortViewModel port in _removedPorts)
        {
            _disconnectPort?.Invoke(port.Id);
            _node.Ports.Remove(port);
        }
        if (BorderEffect != _initialBorderEffect) _node.BorderEffect = BorderEffect;
        switch (_node)
        {
            case MediaNodeViewModel media:
                if (Name != _initialName) media.Name = Name;
                if (Subname != _initialSubname) media.Subname = Subname;
                if (CenterIcon != _initialCenterIcon) media.CenterIcon = CenterIcon;
                if (ImageUrl != _initialImageUrl) media.ImageUrl = ImageUrl;
                if (IsProcessing != _initialIsProcessing) media.IsProcessing = IsProcessing;
                break;
            case GroupNodeViewModel group:
                if (Name != _initialName) group.Name = Name;
                if (Subname != _initialSubname) group.Subname = Subname;
                break;
            // The guard limits bitmap nodes to an icon change. When the icon is unchanged, no case
            // matches and nothing is written.
            case BitmapNodeViewModel bitmap when CenterIcon != _initialCenterIcon:
                bitmap.CenterIcon = CenterIcon;
                break;
        }
        // Apply checks HasChanges itself, so an unedited JSON text leaves the payload as it was.
        Payload.Apply(payload);
        for (int index = 0; index < Ports.Count; index++)
        {
            PortViewModel applied = Ports[index].Apply(prepared[index]);
            // Existing ports were changed in place by Apply; only new ones must be appended to the
            // node.
            if (Ports[index].IsNew) _node.Ports.Add(applied);
        }
        // After the writes, the queue is cleared and fields, payload and port wrappers are rebuilt
        // from the node. Saved new ports become Original-backed wrappers. Selection is restored by
        // Id, which new ports keep because Apply builds them from the draft's Id.
        _removedPorts.Clear();
        ReloadNodeFields();
        Payload.Reload();
        Guid? selectedId = SelectedPort?.Draft.Id;
        Ports.Clear();
        foreach (PortViewModel port in _node.Ports) Ports.Add(new PortDebugViewModel(port, false, _isPortConnected));
        SelectedPort = Ports.FirstOrDefault(port => port.Draft.Id == selectedId) ?? Ports.FirstOrDefault();
        OnPropertyChanged(nameof(DebugInfo));
        // "T" is the current culture's long time pattern.
        _lastSavedAt = DateTime.Now.ToString("T");
        OnPropertyChanged(nameof(SaveStatus));
        Saved?.Invoke(this, EventArgs.Empty);
        return true;
    }
}

/// <summary>
/// Edits the payload of media and bitmap nodes as indented JSON. The type and JSON captured at load
/// serve two purposes: detecting user edits and detecting payload changes made elsewhere.
/// </summary>
public sealed class PayloadDebugViewModel : BaseViewModel
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly NodeViewModel _node;
    private Type? _initialType;
    private string _initialJson = string.Empty;
    private string _jsonText = string.Empty;
    private bool _canEdit;
    private string? _loadError;

    public RelayCommand ReloadCommand { get; }
    public bool IsSupported => _node is MediaNodeViewModel or BitmapNodeViewModel;
    public bool CanEdit
    {
        get => _canEdit;
        private set => SetProperty(ref _canEdit, value);
    }
    /// <summary>
    /// When the payload was null, TryPrepare deserializes new JSON to JsonElement.
    /// </summary>
    public string TypeName => _initialType?.FullName ?? "null — new JSON values use JsonElement";
    public string? LoadError
    {
        get => _loadError;
        private set => SetProperty(ref _loadError, value);
    }
    public string JsonText
    {
        get => _jsonText;
        set => SetProperty(ref _jsonText, value);
    }
    /// <summary>
    /// Compares raw text, so changing only whitespace still counts as a change.
    /// </summary>
    private bool HasChanges => CanEdit && JsonText != _initialJson;
    private object? Current => _node is MediaNodeViewModel media ? media.Payload : _node is BitmapNodeViewModel bitmap ? bitmap.Payload : null;

    internal PayloadDebugViewModel(NodeViewModel node)
    {
        _node = node;
        ReloadCommand = new RelayCommand(Reload);
        Reload();
    }

    /// <summary>
    /// Resets all state before the support check, so unsupported nodes show empty text with CanEdit
    /// false. A payload that fails to serialize also leaves CanEdit false and sets LoadError.
    /// </summary>
    internal void Reload()
    {
        object? payload = Current;
        _initialType = payload?.GetType();
        OnPropertyChanged(nameof(TypeName));
        CanEdit = false;
        LoadError = null;
        JsonText = _initialJson = string.Empty;
        if (!IsSupported)
        {
            LoadError = "This node type does not have a payload.";
            return;
        }
        try
        {
            JsonText = _initialJson = Serialize(payload);
            CanEdit = true;
        }
        catch (Exception exception)
        {
            LoadError = "This payload cannot be edited as JSON: " + exception.Message;
        }
    }

    /// <summary>
    /// Returns the current payload when nothing was edited. Otherwise it serializes the live
    /// payload again and compares its type and JSON with the snapshot, to catch changes made
    /// elsewhere. Then it parses the text: a JSON null gives null, and anything else is
    /// deserialized to the original type, or to JsonElement if there was none.
    /// </summary>
    internal bool TryPrepare(out object? value, out string? error)
    {
        value = Current;
        error = null;
        if (!HasChanges) return true;
        try
        {
            if (value?.GetType() != _initialType || Serialize(value) != _initialJson)
            {
                error = "Payload changed while this window was open. Use Reload current in the Payload tab before editing it again.";
                return false;
            }
            using JsonDocument document = JsonDocument.Parse(JsonText);
            value = document.RootElement.ValueKind == JsonValueKind.Null
                ? null
                : JsonSerializer.Deserialize(JsonText, _initialType ?? typeof(JsonElement), JsonOptions);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            error = "Invalid payload: " + exception.Message;
            return false;
        }
    }

    internal void Apply(object? value)
    {
        if (!HasChanges) return;
        switch (_node)
        {
            case MediaNodeViewModel media: media.Payload = value; break;
            case BitmapNodeViewModel bitmap: bitmap.Payload = value; break;
        }
    }

    /// <summary>
    /// Serializes with the runtime type so members of derived types are included. A null value is
    /// serialized as object and gives "null".
    /// </summary>
    private static string Serialize(object? value) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), JsonOptions);
}

/// <summary>
/// Wraps one port. Original is the live port, or null for a new one. _initial is a clone that stays
/// fixed and serves only for comparisons. Draft is the clone the editor changes. The value is
/// edited as text plus a format.
/// </summary>
public sealed class PortDebugViewModel : BaseViewModel
{
    private readonly PortViewModel _initial;
    private readonly Func<Guid, bool> _isPortConnected;
    private readonly PortValueFormat _initialValueFormat;
    private readonly string _initialValueText;
    private PortValueFormat _valueFormat;
    private string _valueText;

    internal PortViewModel? Original { get; }
    public PortViewModel Draft { get; }
    public bool IsNew => Original is null;
    public bool CanEditValue { get; } = true;
    /// <summary>
    /// New ports never count as connected. Existing ports check their own flag and the host
    /// callback.
    /// </summary>
    public bool IsConnected => Original is not null && (Original.IsConnected || _isPortConnected(Original.Id));
    public bool CanEditRouting => !IsConnected;
    public bool IsValueTextEnabled => CanEditValue && ValueFormat != PortValueFormat.Null;
    public PortValueFormat ValueFormat
    {
        get => _valueFormat;
        set
        {
            if (SetProperty(ref _valueFormat, value)) OnPropertyChanged(nameof(IsValueTextEnabled));
        }
    }
    public string ValueText
    {
        get => _valueText;
        set => SetProperty(ref _valueText, value);
    }
    public string ValueType => _initial.Value?.GetType().FullName ?? "null (new values can be Text or Json)";
    public string ConnectionStatus => IsConnected ? "Connected" : "Not connected";
    private bool HasValueChanges => CanEditValue && (ValueFormat != _initialValueFormat || ValueText != _initialValueText);

    internal PortDebugViewModel(PortViewModel port, bool isNew, Func<Guid, bool> isPortConnected)
    {
        Original = isNew ? null : port;
        _isPortConnected = isPortConnected;
        _initial = Clone(port);
        Draft = Clone(port);
        // Draft edits change DisplayName and Details, which are derived from it.
        Draft.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Details));
        };
        // The format comes from the value's runtime type: null, string, or anything else shown as
        // JSON.
        _valueFormat = port.Value switch
        {
            null => PortValueFormat.Null,
            string => PortValueFormat.Text,
            _ => PortValueFormat.Json
        };
        // If the value cannot be serialized, its ToString text is shown and editing is locked.
        // HasValueChanges then stays false, so the original value is kept on save.
        try
        {
            _valueText = port.Value switch
            {
                null => string.Empty,
                string text => text,
                _ => JsonSerializer.Serialize(port.Value, port.Value.GetType(), new JsonSerializerOptions { WriteIndented = true })
            };
        }
        catch (Exception)
        {
            _valueText = port.Value?.ToString() ?? string.Empty;
            CanEditValue = false;
        }
        _initialValueFormat = _valueFormat;
        _initialValueText = _valueText;
    }

    /// <summary>
    /// By default returns the existing value unchanged. A connected port may not change Type or
    /// Category. JSON is deserialized to the original value's type, or to JsonElement when that
    /// value was null or a string. For example, an int value 5 with text "7" gives 7, while text
    /// "abc" throws a JsonException and yields an error.
    /// </summary>
    internal bool TryPrepareValue(out object? value, out string? error)
    {
        value = Original?.Value ?? _initial.Value;
        error = null;
        if (!Enum.IsDefined(Draft.Type) || !Enum.IsDefined(Draft.Description) || !Enum.IsDefined(Draft.Icon))
        {
            error = "Choose a valid port type, description and icon.";
            return false;
        }
        if (IsConnected && (Draft.Type != _initial.Type || Draft.Category != _initial.Category))
        {
            error = "Disconnect this port before changing Type or Category.";
            return false;
        }
        if (!HasValueChanges) return true;
        try
        {
            value = ValueFormat switch
            {
                PortValueFormat.Null => null,
                PortValueFormat.Text => ValueText,
                PortValueFormat.Json => JsonSerializer.Deserialize(
                    ValueText,
                    _initial.Value is null or string ? typeof(JsonElement) : _initial.Value.GetType()),
                _ => throw new ArgumentException("Choose a valid value format.")
            };
            return true;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
        {
            error = "Invalid Value: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// For an existing port, writes only the fields where Draft differs from _initial, so changes
    /// made to the live port elsewhere survive. A new port is built with the draft's Id and
    /// receives every field.
    /// </summary>
    internal PortViewModel Apply(object? preparedValue)
    {
        PortViewModel port = Original ?? new PortViewModel(Draft.Id);
        if (IsNew || Draft.Type != _initial.Type) port.Type = Draft.Type;
        if (IsNew || Draft.Category != _initial.Category) port.Category = Draft.Category;
        if (IsNew || Draft.CustomId != _initial.CustomId) port.CustomId = Draft.CustomId;
        if (IsNew || Draft.Description != _initial.Description) port.Description = Draft.Description;
        if (IsNew || Draft.Icon != _initial.Icon) port.Icon = Draft.Icon;
        if (IsNew || Draft.IsHidden != _initial.IsHidden) port.IsHidden = Draft.IsHidden;
        if (IsNew || Draft.AllowConnection != _initial.AllowConnection) port.AllowConnection = Draft.AllowConnection;
        if (IsNew || Draft.AllowDisconnection != _initial.AllowDisconnection) port.AllowDisconnection = Draft.AllowDisconnection;
        if (IsNew || HasValueChanges) port.Value = preparedValue;
        return port;
    }

    /// <summary>
    /// Builds a separate PortViewModel with the same Id and field values, so editing Draft does not
    /// alter the live port.
    /// </summary>
    private static PortViewModel Clone(PortViewModel port) => new(port.Id)
    {
        Type = port.Type,
        Category = port.Category,
        CustomId = port.CustomId,
        Description = port.Description,
        Icon = port.Icon,
        IsHidden = port.IsHidden,
        IsConnected = port.IsConnected,
        AllowConnection = port.AllowConnection,
        AllowDisconnection = port.AllowDisconnection,
        Value = port.Value
    };

    public string DisplayName => $"{Draft.Type} · {(string.IsNullOrWhiteSpace(Draft.Category) ? "No category" : Draft.Category)}";
    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens; this takes the first 8.
    /// </summary>
    public string ShortId => Draft.Id.ToString("N")[..8];
    public string Details => $"{Draft.Description}{(IsConnected ? " · Connected" : string.Empty)}{(Draft.IsHidden ? " · Hidden" : string.Empty)}{(IsNew ? " · New" : string.Empty)}";
}
