/*
 * Declares a service that writes GLB bytes to a destination path in a chosen format. It also
 * declares strategies that each report the one format they handle.
 */
using NorbeTo.Domain.Media;

namespace NorbeTo.Core.Services.ModelExport;

public interface IModel3dExportService
{
    Task ExportAsync(ReadOnlyMemory<byte> sourceGlb, string destinationPath, Model3dExportFormat format, CancellationToken cancellationToken = default);
}

public interface IModel3dExportStrategy
{
    Model3dExportFormat Format { get; }

    Task ExportAsync(ReadOnlyMemory<byte> sourceGlb, string destinationPath, CancellationToken cancellationToken);
}
