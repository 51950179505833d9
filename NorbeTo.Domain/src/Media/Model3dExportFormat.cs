/*
 * Three export formats numbered by order; Glb, value 0, is the default.
 */
namespace NorbeTo.Domain.Media;

public enum Model3dExportFormat
{
    Glb,
    ObjZip,
    Fbx
}
