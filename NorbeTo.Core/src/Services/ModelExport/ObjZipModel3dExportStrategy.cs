using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// Converts the GLB to a zip holding an OBJ, its MTL and the base colour textures (under
/// "textures/"), all named after the destination file.
/// </summary>
public sealed class ObjZipModel3dExportStrategy : IModel3dExportStrategy
{
    public Domain.Media.Model3dExportFormat Format =>
        Domain.Media.Model3dExportFormat.ObjZip;

    public async Task ExportAsync(
        ReadOnlyMemory<byte> sourceGlb,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        using var workspace =
            await Model3dExportWorkspace.CreateAsync(sourceGlb, cancellationToken);
        var glb = sourceGlb.ToArray();
        var name = Path.GetFileNameWithoutExtension(destinationPath) is { Length: > 0 } n ? n : "model";
        var package = Path.Combine(workspace.Directory, "package");
        var zip = Path.Combine(workspace.Directory, "model.zip");

        await Task.Run(() =>
        {
            var model = GlbReader.Read(glb);
            cancellationToken.ThrowIfCancellationRequested();
            Write(model, package, name);
            ZipFile.CreateFromDirectory(package, zip);
        }, cancellationToken);

        // Moved into place only when complete, so a failed export leaves an existing file alone.
        GlbModel3dExportStrategy.EnsureDestinationDirectory(destinationPath);
        File.Move(zip, destinationPath, overwrite: true);
    }

    private static void Write(GlbReader model, string directory, string name)
    {
        Directory.CreateDirectory(Path.Combine(directory, "textures"));
        var materialNames = UniqueNames(model.Materials.Select(material => material.Name));

        var mtl = new StringBuilder();
        for (int i = 0; i < model.Materials.Count; i++)
        {
            var material = model.Materials[i];
            mtl.Append("newmtl ").AppendLine(materialNames[i]);
            mtl.AppendLine(Invariant($"Kd {material.BaseColor.X} {material.BaseColor.Y} {material.BaseColor.Z}"));
            if (material.BaseColor.W < 1)
                mtl.AppendLine(Invariant($"d {material.BaseColor.W}"));
            if (material.BaseColorImage is { } image)
            {
                var texture = "textures/" + name + "_" + image + model.Images[image].Extension;
                File.WriteAllBytes(Path.Combine(directory, texture), model.Images[image].Data);
                mtl.Append("map_Kd ").AppendLine(texture);
            }
            mtl.AppendLine();
        }
        File.WriteAllText(Path.Combine(directory, name + ".mtl"), mtl.ToString());

        using var obj = new StreamWriter(Path.Combine(directory, name + ".obj"));
        obj.WriteLine("mtllib " + name + ".mtl");
        var groupNames = UniqueNames(model.Primitives.Select(primitive => primitive.Name));
        // OBJ numbers v, vt and vn lines apart, so each kind keeps its own count across meshes.
        int positionOffset = 1, uvOffset = 1, normalOffset = 1;
        for (int p = 0; p < model.Primitives.Count; p++)
        {
            var primitive = model.Primitives[p];
            obj.WriteLine("o " + groupNames[p]);
            foreach (var v in primitive.Positions)
                obj.WriteLine(Invariant($"v {v.X} {v.Y} {v.Z}"));
            // glTF puts the texture origin at the top left, OBJ at the bottom left.
            foreach (var uv in primitive.Uvs ?? [])
                obj.WriteLine(Invariant($"vt {uv.X} {1 - uv.Y}"));
            foreach (var normal in primitive.Normals ?? [])
                obj.WriteLine(Invariant($"vn {normal.X} {normal.Y} {normal.Z}"));
            if (primitive.Material is { } material && material < materialNames.Count)
                obj.WriteLine("usemtl " + materialNames[material]);

            // Positions, UVs and normals share one index within a mesh, as in glTF.
            string Corner(int index)
            {
                int v = index + positionOffset, vt = index + uvOffset, vn = index + normalOffset;
                return (primitive.Uvs is not null, primitive.Normals is not null) switch
                {
                    (true, true) => $"{v}/{vt}/{vn}",
                    (true, false) => $"{v}/{vt}",
                    (false, true) => $"{v}//{vn}",
                    _ => v.ToString(CultureInfo.InvariantCulture),
                };
            }
            for (int i = 0; i + 2 < primitive.Indices.Length; i += 3)
                obj.WriteLine("f " + Corner(primitive.Indices[i]) + " " + Corner(primitive.Indices[i + 1]) + " " + Corner(primitive.Indices[i + 2]));
            positionOffset += primitive.Positions.Length;
            uvOffset += primitive.Uvs?.Length ?? 0;
            normalOffset += primitive.Normals?.Length ?? 0;
        }
    }

    /// <summary>
    /// Names without spaces (OBJ and MTL end a name at one), made unique with a counter.
    /// </summary>
    private static List<string> UniqueNames(IEnumerable<string> names)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var raw in names)
        {
            var name = string.Concat(raw.Select(c => char.IsWhiteSpace(c) ? '_' : c));
            var unique = name;
            for (int i = 2; !used.Add(unique); i++)
                unique = name + "_" + i;
            result.Add(unique);
        }
        return result;
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
