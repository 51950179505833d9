/*
 * Host kinds with explicit values starting at 1, so 0 matches no member.
 */
namespace NorbeTo.Pipes.Enums;

public enum PluginType
{
    Revit = 1,
    SketchUp = 2,
    Max = 3,
    Archicad = 4,
    Rhino = 5,
    Unreal = 6,
    Blender = 7
}
