namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// A temporary folder holding the source GLB of an export as a file, for converters that read
/// from disk; the folder and everything in it is deleted on Dispose.
/// </summary>
public sealed class Model3dExportWorkspace : IDisposable
{
    private Model3dExportWorkspace(string directory)
    {
        Directory = directory;
        SourceGlbPath = Path.Combine(directory, "source.glb");
    }

    public string Directory { get; }

    public string SourceGlbPath { get; }

    public static async Task<Model3dExportWorkspace> CreateAsync(ReadOnlyMemory<byte> sourceGlb, CancellationToken cancellationToken)
    {
        var workspace = new Model3dExportWorkspace(
            Path.Combine(AppPaths.TempPathProcessedModels3d, Guid.NewGuid().ToString("N")));
        try
        {
            System.IO.Directory.CreateDirectory(workspace.Directory);
            await File.WriteAllBytesAsync(workspace.SourceGlbPath, sourceGlb.ToArray(), cancellationToken);
            return workspace;
        }
        catch
        {
            workspace.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        try
        {
            if (System.IO.Directory.Exists(Directory))
                System.IO.Directory.Delete(Directory, recursive: true);
        }
        catch (IOException)
        {
            // A file still held open by another process stays behind in the temp folder.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
