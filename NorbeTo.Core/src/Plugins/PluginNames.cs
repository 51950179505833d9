/*
 * Maps each HostApp value to the name shown in the UI.
 */
namespace NorbeTo.Core.Plugins;

public static class PluginNames
{
    public static readonly string Autodesk3DsMax = "3ds Max";
    public static readonly string AutodeskRevit = "Revit";
    public static readonly string SketchUp = "SketchUp";
    public static readonly string Rhino = "Rhino";
    public static readonly string Archicad = "Archicad";
    public static readonly string Unreal = "Unreal Engine";
    public static readonly string Blender = "Blender";

    /// <summary>
    /// Return name for host application (used for UI)
    /// </summary>
    /// <param name="hostApp">host app</param>
    public static string HostAppToName(HostApp hostApp)
    {
        // HostApp values without a case here show as "?" instead of throwing, so PluginInfo.Name
        // would read "? 2024" for such a host at version 2024.
        return hostApp switch
        {
            HostApp.Max => Autodesk3DsMax,
            HostApp.Revit => AutodeskRevit,
            HostApp.SketchUp => SketchUp,
            HostApp.Archicad => Archicad,
            HostApp.Rhino => Rhino,
            HostApp.Unreal => Unreal,
            HostApp.Blender => Blender,
            _ => "?"
        };
    }
}
