/*
 * Describes one inference engine as sent by the server, including its media kinds, role, access
 * level and an optional form definition for its options UI.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorbeTo.Core.ClientConfiguration.Enums;
using NorbeTo.Domain;
using Options.Wpf.Definitions;
using Options.Wpf.Definitions.Fields;

namespace NorbeTo.Core.ClientConfiguration;

public class ClientInferenceEngineResponse
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string? IconUrl { get; set; }

    public List<string>? Features { get; set; }

    public EngineType Type { get; set; }
    
    public MediaKind OutputMediaKind { get; set; }
    
    public MediaKind InputMediaKind { get; set; }

    public EngineRole Role { get; set; }

    public FormDefinition? UiFormDefinition { get; set; }

    /// <summary>
    /// Excluded from JSON because it is computed from the form definition rather than sent.
    /// </summary>
    [JsonIgnore]
    public MediaKind AdditionalMediaKind
    {
        // Taken from the first images-list field of the form; with no form or no such field the
        // value is MediaKind.Unknown.
        get => UiFormDefinition?.Fields.OfType<ImagesListFieldDefinition>().FirstOrDefault()?.MediaKind ?? MediaKind.Unknown;
    }

    public string? Description { get; set; }

    public bool IsRecommended { get; set; }

    public EngineAccess Access { get; set; }

    public bool IsFree { get; set; }

    public DateTime? FreeUntil { get; set; }

    /// <summary>
    /// Raw JSON values keyed by name, left undecoded at this level.
    /// </summary>
    public Dictionary<string, JsonElement>? ForcedArgs { get; set; }

    public string? LockedReason { get; set; }

    public string? DisabledTooltip { get; set; }

    /// <summary>
    /// Falls back to a default text when no locked reason was provided.
    /// </summary>
    public string DisplayedLockedReason => LockedReason ?? "Not available for your account.";

    public bool IsLocked => Access == EngineAccess.Locked;

    /// <summary>
    /// Selectable only when visible and Access is not Locked; IsVisible starts as true, so
    /// visibility blocks selection only after it is set to false.
    /// </summary>
    public bool IsSelectable => IsVisible && !IsLocked;

    public bool IsVisible { get; set; } = true;
}
