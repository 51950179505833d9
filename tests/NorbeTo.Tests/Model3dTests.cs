using System.IO.Compression;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using NorbeTo.Core.Plugins;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Services.ModelExport;
using NorbeTo.Domain.Media;
using Xunit;

namespace NorbeTo.Tests;

public class Model3dTests
{
    /// <summary>
    /// One textured triangle under a node moved one unit along X; with <paramref name="plainFirst"/>
    /// the scene first holds the same triangle without UVs or material, in place.
    /// </summary>
    private static byte[] TriangleGlb(byte[] png, bool plainFirst = false)
    {
        var data = new MemoryStream();
        void Floats(params float[] values) { foreach (var value in values) data.Write(BitConverter.GetBytes(value)); }
        Floats(0, 0, 0, 1, 0, 0, 0, 1, 0);      // positions, 0
        Floats(0, 0, 1, 0, 0, 1, 0, 0, 1);      // normals, 36
        Floats(0, 0, 1, 0, 0, 1);               // UVs, 72
        foreach (ushort index in new ushort[] { 0, 1, 2, 0 }) data.Write(BitConverter.GetBytes(index)); // indices, 96
        data.Write(png);                        // image, 104
        while (data.Length % 4 != 0) data.WriteByte(0);

        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            asset = new { version = "2.0" },
            scene = 0,
            scenes = new[] { new { nodes = plainFirst ? new[] { 1, 0 } : new[] { 0 } } },
            nodes = new object[] { new { mesh = 0, translation = new[] { 1f, 0, 0 } }, new { mesh = 1 } },
            meshes = new object[]
            {
                new { name = "tri", primitives = new[] { new { attributes = new { POSITION = 0, NORMAL = 1, TEXCOORD_0 = 2 }, indices = 3, material = 0 } } },
                new { name = "plain", primitives = new[] { new { attributes = new { POSITION = 0, NORMAL = 1 }, indices = 3 } } },
            },
            materials = new[] { new { name = "Red paint", pbrMetallicRoughness = new { baseColorFactor = new[] { 1f, 0, 0, 1 }, baseColorTexture = new { index = 0 } } } },
            textures = new[] { new { source = 0 } },
            images = new[] { new { bufferView = 4, mimeType = "image/png" } },
            buffers = new[] { new { byteLength = data.Length } },
            bufferViews = new[]
            {
                new { buffer = 0, byteOffset = 0, byteLength = 36 }, new { buffer = 0, byteOffset = 36, byteLength = 36 },
                new { buffer = 0, byteOffset = 72, byteLength = 24 }, new { buffer = 0, byteOffset = 96, byteLength = 6 },
                new { buffer = 0, byteOffset = 104, byteLength = png.Length },
            },
            accessors = new object[]
            {
                new { bufferView = 0, componentType = 5126, count = 3, type = "VEC3" }, new { bufferView = 1, componentType = 5126, count = 3, type = "VEC3" },
                new { bufferView = 2, componentType = 5126, count = 3, type = "VEC2" }, new { bufferView = 3, componentType = 5123, count = 3, type = "SCALAR" },
            },
        });
        var jsonChunk = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
        var glb = new MemoryStream();
        void Int(int value) => glb.Write(BitConverter.GetBytes(value));
        Int(0x46546C67); Int(2); Int(12 + 8 + jsonChunk.Length + 8 + (int)data.Length);
        Int(jsonChunk.Length); Int(0x4E4F534A); glb.Write(jsonChunk);
        Int((int)data.Length); Int(0x004E4942); glb.Write(data.ToArray());
        return glb.ToArray();
    }

    private static Model3dExportService ExportService() =>
        // The strategies in Core's registration order.
        new([new GlbModel3dExportStrategy(), new ObjZipModel3dExportStrategy(), new FbxModel3dExportStrategy()]);

    [Fact]
    public async Task Obj_zip_export_writes_the_mesh_material_and_texture_of_a_glb()
    {
        var png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
        var destination = Path.Combine(Directory.CreateTempSubdirectory("norbeto-model").FullName, "chair.zip");

        await ExportService().ExportAsync(TriangleGlb(png), destination, Model3dExportFormat.ObjZip);

        using var zip = ZipFile.OpenRead(destination);
        Assert.Equal(["chair.mtl", "chair.obj", "textures/chair_0.png"], zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')).Order());
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        var obj = Read("chair.obj").Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal(["v 1 0 0", "v 2 0 0", "v 1 1 0"], obj.Where(line => line.StartsWith("v ")));
        Assert.Equal(["vt 0 1", "vt 1 1", "vt 0 0"], obj.Where(line => line.StartsWith("vt ")));
        Assert.Contains("usemtl Red_paint", obj);
        Assert.Equal(["f 1/1/1 2/2/2 3/3/3"], obj.Where(line => line.StartsWith("f ")));
        var mtl = Read("chair.mtl");
        Assert.Contains("newmtl Red_paint", mtl);
        Assert.Contains("Kd 1 0 0", mtl);
        Assert.Contains("map_Kd textures/chair_0.png", mtl);
        var texture = new MemoryStream();
        zip.GetEntry("textures/chair_0.png")!.Open().CopyTo(texture);
        Assert.Equal(png, texture.ToArray());
    }

    [Fact]
    public async Task Obj_zip_export_numbers_positions_uvs_and_normals_apart_across_meshes()
    {
        var destination = Path.Combine(Directory.CreateTempSubdirectory("norbeto-model").FullName, "two.zip");

        await ExportService().ExportAsync(TriangleGlb([0x89, (byte)'P', (byte)'N', (byte)'G'], plainFirst: true), destination, Model3dExportFormat.ObjZip);

        using var zip = ZipFile.OpenRead(destination);
        var obj = new StreamReader(zip.GetEntry("two.obj")!.Open()).ReadToEnd().Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal(3, obj.Count(line => line.StartsWith("vt ")));
        Assert.Equal(["f 1//1 2//2 3//3", "f 4/1/4 5/2/5 6/3/6"], obj.Where(line => line.StartsWith("f ")));
    }

    [Fact]
    public async Task A_file_that_is_not_glb_fails_and_leaves_the_destination_alone()
    {
        var destination = Path.Combine(Directory.CreateTempSubdirectory("norbeto-model").FullName, "old.zip");
        File.WriteAllText(destination, "earlier export");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            ExportService().ExportAsync(Encoding.UTF8.GetBytes("solid ascii stl"), destination, Model3dExportFormat.ObjZip));
        Assert.Equal("earlier export", File.ReadAllText(destination));
    }

    private sealed class Target(string id, bool canSend, int? processId) : IModel3dBridgeTarget
    {
        public List<string> Sent { get; } = [];
        public HostApp Application => HostApp.SketchUp;
        public string Id => id;
        public string DisplayName => id.ToUpperInvariant();
        public string IconPath => id + ".png";
        public bool CanSend => canSend;
        public Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, CancellationToken cancellationToken = default)
        {
            Sent.Add(modelStorageKey);
            return Task.FromResult(processId);
        }
        public bool TryActivateTargetWindow(int? pid) => pid == processId;
    }

    private sealed class InstanceTarget() : IModel3dBridgeTarget, IModel3dBridgeInstanceTarget
    {
        public List<string> Sent { get; } = [];
        public HostApp Application => HostApp.Max;
        public string Id => Model3dBridgeTargetIds.ThreeDsMax;
        public string DisplayName => "3ds Max";
        public string IconPath => "max.png";
        public bool CanSend => true;
        public IReadOnlyList<Model3dBridgeInstance> GetInstances() => [new("11", "scene A"), new("12", "scene B", IsReady: false)];
        public Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, CancellationToken cancellationToken = default) =>
            SendAsync(sourceGlb, modelStorageKey, "11", cancellationToken);
        public Task<int?> SendAsync(ReadOnlyMemory<byte> sourceGlb, string modelStorageKey, string targetInstanceId, CancellationToken cancellationToken = default)
        {
            Sent.Add(targetInstanceId);
            return Task.FromResult<int?>(int.Parse(targetInstanceId));
        }
        public bool TryActivateTargetWindow(int? processId) => processId is 11 or 12;
    }

    private sealed class Processes : ICadProcessService
    {
        public bool IsRunning(HostApp hostApp) => hostApp == HostApp.Max;
        public Task<CadProcessCloseResult> EnsureClosedAsync(CadProcessCloseOptions options, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    [Fact]
    public async Task Bridge_sends_to_the_target_and_instance_named_and_refuses_the_others()
    {
        var sketchUp = new Target(Model3dBridgeTargetIds.SketchUp, canSend: false, processId: null);
        var max = new InstanceTarget();
        var bridge = new Model3dBridgeService([max, sketchUp], new Processes());
        byte[] glb = [1, 2, 3];

        Assert.Equal(
            [new Model3dBridgeTargetStatus("3ds-max", "3ds Max", "max.png", true, true, true),
             new Model3dBridgeTargetStatus("sketchup", "SKETCHUP", "sketchup.png", false, false, false)],
            bridge.GetTargetStatuses());
        Assert.Equal(2, bridge.GetTargetInstances("3DS-MAX").Count);
        Assert.Empty(bridge.GetTargetInstances("sketchup"));

        var result = await bridge.SendAsync("3ds-max", glb, "key", "11");
        Assert.Equal(new Model3dBridgeSendResult("3ds-max", "3ds Max", 11), result);
        Assert.Equal(["11"], max.Sent);
        Assert.True(bridge.TryActivateTargetWindow(result));

        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.SendAsync("sketchup", glb, "key"));
        Assert.Empty(sketchUp.Sent);
        await Assert.ThrowsAsync<ArgumentException>(() => bridge.SendAsync("blender", glb, "key"));
        // An instance whose plug-in is not ready gets nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.SendAsync("3ds-max", glb, "key", "12"));
        Assert.Equal(["11"], max.Sent);
    }

    [Fact]
    public async Task Max_target_writes_the_model_and_names_it_on_the_plug_in_pipe()
    {
        // The pipe the RalroVel plug-in of the 3ds Max process opens (here: this process).
        var processId = Environment.ProcessId;
        using var plugIn = new NamedPipeServerStream("RalroVel_3dsMax_ModelImport_" + processId, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connection = plugIn.WaitForConnectionAsync();

        var sentTo = await new ThreeDsMaxModelImportService(NullLogger<ThreeDsMaxModelImportService>.Instance)
            .SendAsync(new byte[] { 1, 2, 3 }, "model-key", processId.ToString());

        await connection;
        var received = new MemoryStream();
        await plugIn.CopyToAsync(received);
        var bytes = received.ToArray();
        // Length-prefixed, as PipeBridge's IncomingPipeServer reads it.
        Assert.Equal(bytes.Length - 4, BitConverter.ToInt32(bytes, 0));
        using var message = JsonDocument.Parse(bytes.AsMemory(4));
        Assert.Equal("import-model", message.RootElement.GetProperty("type").GetString());
        var path = message.RootElement.GetProperty("path").GetString()!;
        Assert.Equal("model-key.glb", Path.GetFileName(path));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        Assert.Equal(processId, sentTo);
    }
}
