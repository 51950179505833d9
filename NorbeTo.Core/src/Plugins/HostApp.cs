/*
 * Plugin host applications, numbered from 1, so default 0 names none.
 */
namespace NorbeTo.Core.Plugins;

public enum HostApp
{
    Revit = 1,
    SketchUp,
    Max,
    Archicad,
    Rhino,
    Unreal,
    Blender
}
