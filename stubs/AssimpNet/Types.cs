// Stand-in for the AssimpNet types that the model export uses: the export format description,
// the post-processing flags and the scene with its metadata.
namespace Assimp;

public sealed class ExportFormatDescription
{
    public string? FormatId { get; }
}

[Flags]
public enum PostProcessSteps
{
    Triangulate = 1,
    JoinIdenticalVertices = 2,
    ValidateDataStructure = 4,
    SortByPrimitiveType = 8
}

public sealed class Scene
{
    public Metadata Metadata { get; } = new();
}

public enum MetaDataType
{
    Double
}

/// <summary>
/// Scene metadata: typed values by key.
/// </summary>
public sealed class Metadata : Dictionary<string, Metadata.Entry>
{
    public readonly struct Entry
    {
        public Entry(MetaDataType dataType, object data)
        {
        }
    }
}
