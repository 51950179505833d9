/*
 * Converts an in-memory GLB into an FBX file on disk through Assimp. ExportAsync writes the bytes
 * to a temporary workspace file, then runs the blocking import and export on a thread-pool thread.
 * The imported scene is triangulated, has identical vertices merged, is stamped with unit-scale
 * metadata, and is written after the destination folder is created with the GLB strategy's helper.
 */
namespace NorbeTo.Core.Services.ModelExport;

public sealed class FbxModel3dExportStrategy : IModel3dExportStrategy
{
    private const string FbxExportFormatId = "fbx";
    private const string UnitScaleFactorMetadataKey = "UnitScaleFactor";
    private const string OriginalUnitScaleFactorMetadataKey = "OriginalUnitScaleFactor";

    // AI-generated models are treated as one unit == one meter. FBX stores this
    // scale factor separately from the geometry so a 1 meter GLB exports as 100
    // cm (world scale 1) in Unity and Unreal, instead of as 1 cm (world scale
    // 0.01).
    private const double MetersUnitScaleFactor = 100;

    public Domain.Media.Model3dExportFormat Format =>
        Domain.Media.Model3dExportFormat.Fbx;

    public async Task ExportAsync(
        ReadOnlyMemory<byte> sourceGlb,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // The workspace is disposed only after the Task.Run completes, so the temporary GLB path
        // stays valid for the whole synchronous export.
        using var workspace =
            await Model3dExportWorkspace.CreateAsync(sourceGlb, cancellationToken);

        await Task.Run(
            () => Export(workspace.SourceGlbPath, destinationPath, cancellationToken),
            cancellationToken);
    }

    private static void Export(
        string sourceGlbPath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only here and after the import; the native import and export
        // calls take no token, so they run to completion once started.
        cancellationToken.ThrowIfCancellationRequested();

        using var context = new Assimp.AssimpContext();

        // Throws NotSupportedException up front when the loaded native Assimp build has no fbx
        // exporter, instead of a vaguer export failure later.
        var supportsFbx = context
            .GetSupportedExportFormats()
            .Any(format => string.Equals(
                format.FormatId,
                FbxExportFormatId,
                StringComparison.OrdinalIgnoreCase));

        if (!supportsFbx)
            throw new NotSupportedException(
                "The installed Assimp runtime does not support FBX export.");

        const Assimp.PostProcessSteps postProcessSteps =
            Assimp.PostProcessSteps.Triangulate
            | Assimp.PostProcessSteps.JoinIdenticalVertices
            | Assimp.PostProcessSteps.ValidateDataStructure
            | Assimp.PostProcessSteps.SortByPrimitiveType;

        var scene = context.ImportFile(sourceGlbPath, postProcessSteps)
            ?? throw new InvalidOperationException(
                "Assimp could not import the temporary GLB.");

        cancellationToken.ThrowIfCancellationRequested();

        // Runs after the import, so it overwrites any unit metadata Assimp read from the GLB; the
        // current and original factors are both set to 100.
        SetFbxUnitsToMeters(scene);

        GlbModel3dExportStrategy.EnsureDestinationDirectory(destinationPath);

        // ExportFile reports failure through its return value, hence the check below.
        var exported = context.ExportFile(
            scene,
            destinationPath,
            FbxExportFormatId);

        if (!exported)
            throw new InvalidOperationException(
                "Assimp could not export the model to FBX.");
    }

    private static void SetFbxUnitsToMeters(Assimp.Scene scene)
    {
        scene.Metadata[UnitScaleFactorMetadataKey] = new Assimp.Metadata.Entry(
            Assimp.MetaDataType.Double,
            MetersUnitScaleFactor);

        scene.Metadata[OriginalUnitScaleFactorMetadataKey] = new Assimp.Metadata.Entry(
            Assimp.MetaDataType.Double,
            MetersUnitScaleFactor);
    }
}
