/*
 * Writes the source GLB bytes unchanged to the destination path after creating its parent folder;
 * the folder helper is also used by the FBX strategy.
 */
namespace NorbeTo.Core.Services.ModelExport;

public sealed class GlbModel3dExportStrategy : IModel3dExportStrategy
{
    public Domain.Media.Model3dExportFormat Format =>
        Domain.Media.Model3dExportFormat.Glb;

    public async Task ExportAsync(
        ReadOnlyMemory<byte> sourceGlb,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        EnsureDestinationDirectory(destinationPath);

        await File.WriteAllBytesAsync(
            destinationPath,
            sourceGlb.ToArray(),
            cancellationToken);
    }

    internal static void EnsureDestinationDirectory(string destinationPath)
    {
        // A bare file name yields an empty directory, so nothing is created and the file goes to
        // the current working directory.
        var directory = Path.GetDirectoryName(destinationPath);

        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
    }
}
