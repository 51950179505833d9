using NorbeTo.Core.ClientConfiguration.Enums;

namespace NorbeTo.Core.ClientConfiguration;

/// <summary>
/// Broad grouping of engines based on <see cref="EngineRole"/>.
/// Used as the primary filter in the engine selector sidebar.
/// </summary>
public sealed class EngineCategory
{
    /// <summary>
    /// Categories exist only as the static instances below, since the constructor is private.
    /// </summary>
    public string Name    { get; }
    public string IconKey { get; }
    public IReadOnlyList<EngineRole> Roles { get; }

    private EngineCategory(string name, string iconKey, params EngineRole[] roles)
    {
        Name    = name;
        IconKey = iconKey;
        // Wrapped read-only so callers cannot alter the role list of a shared instance.
        Roles   = Array.AsReadOnly(roles);
    }

    /// <summary>
    /// Returns the category whose role list contains <paramref name="role"/>,
    /// or <see cref="Other"/> if no category matches.
    /// </summary>
    public static EngineCategory FromRole(EngineRole role) =>
        All.FirstOrDefault(c => c.Roles.Contains(role)) ?? Other;

    // ── Known categories ────────────────────────────────────────────────────────

    public static EngineCategory Image { get; } = new(
        name:    "Image",
        iconKey: "Image20",
        roles:   [
            EngineRole.ImageEditor,
            EngineRole.ImageCreator,
            EngineRole.ImageUpscaler,
            EngineRole.ImageTool,
        ]);

    /// <summary>
    /// Static properties initialise in textual order, so every category must be declared above All;
    /// declaring one after All would leave a null entry in it.
    /// </summary>
    public static EngineCategory Video { get; } = new(
        name:    "Video",
        iconKey: "Video20",
        roles:   [
            EngineRole.VideoCreator,
            EngineRole.VideoUpscaler,
            EngineRole.VideoExtend,
            EngineRole.VideoTool,
            EngineRole.VideoEditor,
        ]);

    /// <summary>
    /// A role listed in two categories would always resolve to whichever comes first in All.
    /// </summary>
    public static EngineCategory Model3d { get; } = new(
        name:    "3D",
        iconKey: "Cube20",
        roles:   [
            EngineRole.Model3dCreator,
            EngineRole.World3dCreator,
        ]);

    public static EngineCategory Audio { get; } = new(
        name:    "Audio",
        iconKey: "Speaker220",
        roles:   [EngineRole.AudioCreator]);

    /// <summary>Catch-all for <see cref="EngineRole.Unknown"/> and anything not yet categorized.</summary>
    public static EngineCategory Other { get; } = new(
        name:    "Other",
        iconKey: "ProtocolHandler20",
        roles:   [EngineRole.Unknown]);

    /// <summary>
    /// Ordered list of all categories used in UI sidebars.
    /// </summary>
    public static IReadOnlyList<EngineCategory> All { get; } = Array.AsReadOnly(
        [Image, Video, Model3d, Audio, Other]);
}
