using System.Numerics;
using System.Text.Json;

namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// Reads from a glTF binary (GLB) file what an OBJ export needs: the triangle meshes of the
/// scene in world space (positions, normals, UVs, indices), their materials' base colours and
/// base colour textures. Compressed meshes (Draco, meshopt) are refused.
/// </summary>
internal sealed class GlbReader
{
    /// <summary>
    /// Positions and normals are in world space; Indices point into this primitive's Positions;
    /// Material indexes Materials, or is null.
    /// </summary>
    internal sealed record Primitive(string Name, Vector3[] Positions, Vector3[]? Normals, Vector2[]? Uvs, int[] Indices, int? Material);

    /// <summary>
    /// BaseColorImage indexes Images and is set only when that image has data.
    /// </summary>
    internal sealed record Material(string Name, Vector4 BaseColor, int? BaseColorImage);

    internal sealed record Image(byte[] Data, string Extension);

    private readonly JsonElement _root;
    private readonly byte[] _binary;

    private GlbReader(JsonElement root, byte[] binary)
    {
        _root = root;
        _binary = binary;
    }

    public List<Primitive> Primitives { get; } = [];

    public List<Material> Materials { get; } = [];

    public List<Image> Images { get; } = [];

    public static GlbReader Read(byte[] glb)
    {
        // Header: "glTF", version 2, length; then a JSON chunk and an optional BIN chunk.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67)
            throw new InvalidDataException("The model is not a GLB file.");
        if (BitConverter.ToUInt32(glb, 4) != 2)
            throw new InvalidDataException("Only glTF 2.0 models can be exported.");

        JsonDocument? json = null;
        byte[] binary = [];
        // Chunks are walked by their length fields. Chunks other than JSON and BIN are skipped,
        // and a later chunk of a type replaces an earlier one.
        for (int offset = 12; offset + 8 <= glb.Length;)
        {
            int length = BitConverter.ToInt32(glb, offset);
            uint type = BitConverter.ToUInt32(glb, offset + 4);
            // A negative length or one past the end of the file stops the read before any
            // out-of-range slice.
            if (length < 0 || offset + 8 + length > glb.Length)
                throw new InvalidDataException("The GLB file is truncated.");
            if (type == 0x4E4F534A)
                json = JsonDocument.Parse(glb.AsMemory(offset + 8, length));
            else if (type == 0x004E4942)
                binary = glb.AsSpan(offset + 8, length).ToArray();
            offset += 8 + length;
        }

        var root = (json ?? throw new InvalidDataException("The GLB file has no JSON chunk.")).RootElement;
        // Only required extensions are refused; a file that merely lists these as used still
        // loads.
        if (root.TryGetProperty("extensionsRequired", out var required) &&
            required.EnumerateArray().Any(name => name.GetString() is "KHR_draco_mesh_compression" or "EXT_meshopt_compression"))
            throw new NotSupportedException("Compressed meshes cannot be exported to OBJ.");

        var reader = new GlbReader(root, binary);
        // Images before materials: a material keeps its texture only when that image has data.
        reader.ReadImages();
        reader.ReadMaterials();
        reader.ReadScene();
        return reader;
    }

    private IEnumerable<JsonElement> Each(JsonElement element, string name) =>
        element.TryGetProperty(name, out var array) ? array.EnumerateArray() : [];

    private JsonElement Item(string collection, int index) => _root.GetProperty(collection)[index];

    private static int? Int(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.GetInt32() : null;

    private void ReadImages()
    {
        foreach (var image in Each(_root, "images"))
        {
            var mime = image.TryGetProperty("mimeType", out var m) ? m.GetString() : null;
            byte[] data;
            // Image data comes from a buffer view or an embedded data: URI; any other source gives
            // an empty image.
            if (Int(image, "bufferView") is { } view)
                data = BufferView(view).ToArray();
            else if (image.TryGetProperty("uri", out var uri) && uri.GetString() is { } text && text.StartsWith("data:", StringComparison.Ordinal))
            {
                // e.g. "data:image/jpeg;base64,..." gives the MIME type "image/jpeg" and the bytes
                // decoded from after the first comma.
                mime ??= text[5..text.IndexOf(';')];
                data = Convert.FromBase64String(text[(text.IndexOf(',') + 1)..]);
            }
            else
                data = [];
            // A missing or unknown MIME type is saved as .png.
            Images.Add(new Image(data, mime switch { "image/jpeg" => ".jpg", "image/webp" => ".webp", _ => ".png" }));
        }
    }

    private void ReadMaterials()
    {
        int index = 0;
        foreach (var material in Each(_root, "materials"))
        {
            // Opaque white when the material sets no factor, the glTF default.
            var color = Vector4.One;
            int? image = null;
            if (material.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var factor))
                {
                    var values = factor.EnumerateArray().Select(value => value.GetSingle()).ToArray();
                    color = new Vector4(values[0], values[1], values[2], values[3]);
                }
                // The texture index leads through "textures" to its image "source".
                if (pbr.TryGetProperty("baseColorTexture", out var texture) && Int(Item("textures", texture.GetProperty("index").GetInt32()), "source") is { } source && Images[source].Data.Length > 0)
                    image = source;
            }
            var name = material.TryGetProperty("name", out var n) ? n.GetString() : null;
            // An unnamed material is named by its position, e.g. the third becomes "material_2".
            Materials.Add(new Material(string.IsNullOrWhiteSpace(name) ? "material_" + index : name, color, image));
            index++;
        }
    }

    private void ReadScene()
    {
        IEnumerable<int> roots;
        // The scene named by "scene", or the first one when that is unset.
        if (_root.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
            roots = Each(scenes[Int(_root, "scene") ?? 0], "nodes").Select(node => node.GetInt32());
        else
        {
            // Without scenes every node that is nobody's child is a root.
            var children = Each(_root, "nodes").SelectMany(node => Each(node, "children")).Select(child => child.GetInt32()).ToHashSet();
            roots = Enumerable.Range(0, Each(_root, "nodes").Count()).Where(node => !children.Contains(node));
        }
        // Each root starts from the identity matrix.
        foreach (var node in roots)
            ReadNode(node, Matrix4x4.Identity);
    }

    private void ReadNode(int index, Matrix4x4 parent)
    {
        var node = Item("nodes", index);
        // System.Numerics multiplies row vectors, so the local matrix is scale × rotation ×
        // translation, and a child's world matrix is local × parent. glTF's column-major array
        // reads straight into that row form.
        Matrix4x4 local;
        if (node.TryGetProperty("matrix", out var matrix))
        {
            // e.g. a translation by (1, 2, 3) sits in array items 12 to 14, which become M41 to
            // M43, the translation row of the row form.
            var m = matrix.EnumerateArray().Select(value => value.GetSingle()).ToArray();
            local = new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }
        else
        {
            float[] Floats(string name, params float[] fallback) =>
                node.TryGetProperty(name, out var value) ? value.EnumerateArray().Select(v => v.GetSingle()).ToArray() : fallback;
            var s = Floats("scale", 1, 1, 1);
            // Rotation is a quaternion in x, y, z, w order; (0, 0, 0, 1) is no rotation.
            var r = Floats("rotation", 0, 0, 0, 1);
            var t = Floats("translation", 0, 0, 0);
            local = Matrix4x4.CreateScale(s[0], s[1], s[2]) *
                    Matrix4x4.CreateFromQuaternion(new Quaternion(r[0], r[1], r[2], r[3])) *
                    Matrix4x4.CreateTranslation(t[0], t[1], t[2]);
        }
        // Local first, then parent: the parent's transform applies after the child's own.
        var world = local * parent;

        // The node's name comes before the mesh's name, which comes before "mesh_<index>".
        if (Int(node, "mesh") is { } mesh)
            ReadMesh(mesh, world, node.TryGetProperty("name", out var n) ? n.GetString() : null);
        foreach (var child in Each(node, "children"))
            ReadNode(child.GetInt32(), world);
    }

    private void ReadMesh(int index, Matrix4x4 world, string? nodeName)
    {
        var mesh = Item("meshes", index);
        // The inverse transpose keeps normals perpendicular under non-uniform scale; e.g. scaling
        // x by 2 scales a normal's x by 1/2 before it is normalized.
        Matrix4x4.Invert(world, out var inverse);
        var normalMatrix = Matrix4x4.Transpose(inverse);
        var name = nodeName ?? (mesh.TryGetProperty("name", out var n) ? n.GetString() : null) ?? "mesh_" + index;
        foreach (var primitive in Each(mesh, "primitives"))
        {
            // Only triangle lists (mode 4, the default); points and lines have no OBJ faces.
            if ((Int(primitive, "mode") ?? 4) != 4)
                continue;
            var attributes = primitive.GetProperty("attributes");
            if (Int(attributes, "POSITION") is not { } position)
                continue;

            var positions = ReadVectors(position, 3).Select(v => Vector3.Transform(new Vector3(v[0], v[1], v[2]), world)).ToArray();
            var normals = Int(attributes, "NORMAL") is { } normal
                ? ReadVectors(normal, 3).Select(v => Vector3.Normalize(Vector3.TransformNormal(new Vector3(v[0], v[1], v[2]), normalMatrix))).ToArray()
                : null;
            // UVs are copied as stored, with V not flipped.
            var uvs = Int(attributes, "TEXCOORD_0") is { } uv
                ? ReadVectors(uv, 2).Select(v => new Vector2(v[0], v[1])).ToArray()
                : null;
            // Without an index accessor the vertices form triangles in order: 0, 1, 2, then 3, 4,
            // 5.
            var indices = Int(primitive, "indices") is { } accessor
                ? ReadVectors(accessor, 1).Select(v => (int)v[0]).ToArray()
                : Enumerable.Range(0, positions.Length).ToArray();
            Primitives.Add(new Primitive(name, positions, normals, uvs, indices, Int(primitive, "material")));
        }
    }

    private ReadOnlySpan<byte> BufferView(int index)
    {
        var view = Item("bufferViews", index);
        // Only the first buffer, and only when it has no uri, which is the GLB's BIN chunk.
        if (Int(view, "buffer") != 0 || Item("buffers", 0).TryGetProperty("uri", out _))
            throw new NotSupportedException("Only models whose data is inside the GLB file can be exported.");
        // byteOffset counts from the start of the BIN chunk's data.
        return _binary.AsSpan(Int(view, "byteOffset") ?? 0, view.GetProperty("byteLength").GetInt32());
    }

    /// <summary>
    /// The accessor's elements as floats; integer UVs marked normalized are scaled to 0..1.
    /// </summary>
    private float[][] ReadVectors(int index, int width)
    {
        var accessor = Item("accessors", index);
        int count = accessor.GetProperty("count").GetInt32();
        int componentType = accessor.GetProperty("componentType").GetInt32();
        bool normalized = accessor.TryGetProperty("normalized", out var norm) && norm.GetBoolean();
        // Bytes per component: 1 for the byte types, 2 for the short types, 4 otherwise.
        int size = componentType switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };
        var result = new float[count][];
        // An accessor without a buffer view reads as zeros, as glTF specifies.
        if (Int(accessor, "bufferView") is not { } viewIndex)
        {
            for (int i = 0; i < count; i++) result[i] = new float[width];
            return result;
        }

        var view = BufferView(viewIndex);
        // No byteStride means tightly packed, e.g. three 4-byte floats give a stride of 12.
        int stride = Int(Item("bufferViews", viewIndex), "byteStride") ?? size * width;
        int start = Int(accessor, "byteOffset") ?? 0;
        for (int i = 0; i < count; i++)
        {
            var element = new float[width];
            for (int c = 0; c < width; c++)
            {
                // Component c of element i starts at start + i × stride + c × size; e.g. with
                // stride 12 and size 4, element 2's second component is at start + 28.
                var bytes = view[(start + i * stride + c * size)..];
                // Normalized unsigned values map to 0..1, e.g. 255 as a byte gives 1. Normalized
                // signed values are clamped at -1, since the most negative integer divides to just
                // below it, e.g. -32768 / 32767.
                element[c] = componentType switch
                {
                    5126 => BitConverter.ToSingle(bytes),
                    5125 => BitConverter.ToUInt32(bytes),
                    5123 => normalized ? BitConverter.ToUInt16(bytes) / 65535f : BitConverter.ToUInt16(bytes),
                    5121 => normalized ? bytes[0] / 255f : bytes[0],
                    5122 => normalized ? Math.Max(BitConverter.ToInt16(bytes) / 32767f, -1) : BitConverter.ToInt16(bytes),
                    5120 => normalized ? Math.Max((sbyte)bytes[0] / 127f, -1) : (sbyte)bytes[0],
                    _ => throw new InvalidDataException("Unknown accessor component type " + componentType + "."),
                };
            }
            result[i] = element;
        }
        return result;
    }
}
