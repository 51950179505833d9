using NorbeTo.Domain.Media;

namespace NorbeTo.Core.Services.ModelExport;

/// <summary>
/// Hands an export to the registered strategy for its format.
/// </summary>
public sealed class Model3dExportService : IModel3dExportService
{
    private readonly IReadOnlyDictionary<Model3dExportFormat, IModel3dExportStrategy> _strategies;

    public Model3dExportService(IEnumerable<IModel3dExportStrategy> strategies)
    {
        // The first strategy registered for a format wins.
        _strategies = strategies
            .GroupBy(strategy => strategy.Format)
            .ToDictionary(group => group.Key, group => group.First());
    }

    public Task ExportAsync(ReadOnlyMemory<byte> sourceGlb, string destinationPath, Model3dExportFormat format, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        if (sourceGlb.IsEmpty)
            throw new ArgumentException("There is no model to export.", nameof(sourceGlb));
        if (!_strategies.TryGetValue(format, out var strategy))
            throw new NotSupportedException($"Exporting 3D models as {format} is not supported.");
        return strategy.ExportAsync(sourceGlb, destinationPath, cancellationToken);
    }
}
