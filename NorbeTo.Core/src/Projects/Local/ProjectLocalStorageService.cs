using System.Text;
using System.Text.Json;
using NorbeTo.Core.Services;
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Core.Projects.Local;

/// <summary>
/// Project files (.vm) on disk, in the same form as the cloud copy: the project's JSON encrypted
/// by IDataCryptoService. Older plain-JSON files still load.
/// </summary>
public sealed class ProjectLocalStorageService : IProjectLocalStorageService
{
    internal const string FileExtension = ".vm";
    private readonly IDataCryptoService _crypto;

    public ProjectLocalStorageService(IDataCryptoService crypto)
    {
        _crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
    }

    public bool Exists(string filePath) => !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);

    public async Task SaveAsync(string filePath, ProjectDefinition project, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(project);

        // Serializing and encrypting run on the thread pool, so a large project does not hold the
        // calling thread.
        var content = await Task.Run(() => _crypto.Encrypt(JsonSerializer.Serialize(project)), ct);
        // The full path is taken first, so a bare file name still yields a directory, the current
        // one, to create.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Written beside the target and moved over it, so a failed write never leaves a truncated
        // project file.
        var temporaryPath = filePath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, content, Encoding.UTF8, ct);
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            // Only still there when the write or the move failed; after a successful move the
            // temporary file is gone.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }

    public async Task<ProjectDefinition> LoadAsync(string filePath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(filePath);
        return await LoadFromStreamAsync(stream, ct);
    }

    public async Task<ProjectDefinition> LoadFromStreamAsync(Stream stream, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // leaveOpen keeps the caller's stream usable; the caller disposes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var content = await reader.ReadToEndAsync(ct);
        // A leading BOM character is trimmed before decrypting. A JSON "null" becomes
        // InvalidDataException rather than a null project.
        return await Task.Run(() =>
            JsonSerializer.Deserialize<ProjectDefinition>(_crypto.Decrypt(content.TrimStart('\uFEFF')))
            ?? throw new InvalidDataException("The file does not contain a project."), ct);
    }

    public async Task<string> AutosaveAsync(ProjectDefinition project, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Any directory or extension in the name is dropped, e.g. "Kitchen.vm" gives "Kitchen".
        var name = string.IsNullOrWhiteSpace(project.Name)
            ? "Project"
            : Path.GetFileNameWithoutExtension(project.Name);
        // Characters not allowed in file names are removed, e.g. "a/b" becomes "ab".
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        // The timestamp has one-second resolution: two autosaves in the same second share a path,
        // and the later one replaces the earlier.
        var filePath = Path.Combine(
            AppPaths.AutosavePath,
            $"{name} - autosave {DateTime.Now:yyyy-MM-dd_HH-mm-ss}{FileExtension}");
        await SaveAsync(filePath, project, ct);
        return filePath;
    }
}
