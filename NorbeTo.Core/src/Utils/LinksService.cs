/*
 * Builds shareable viewer links from two base addresses read once from configuration at
 * construction. Project links append an escaped token as a query string. World links are built
 * only for splat media whose http or https source path holds two GUIDs; every other case yields
 * null.
 */
using Microsoft.Extensions.Configuration;
using NorbeTo.Domain;

namespace NorbeTo.Core.Utils;

public class LinksService
{
    private readonly IConfiguration _configuration;
    private readonly string _worldViewerAddress;
    private readonly string _projectViewerAddress;

    public LinksService(IConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        var worldViewerAddress = _configuration["ExternalClients:WorldViewer:Address"];
        if (string.IsNullOrWhiteSpace(worldViewerAddress))
        {
            throw new InvalidOperationException(
                "Missing configuration value: ExternalClients:WorldViewer:Address");
        }

        // Trailing slashes are removed so the world link has exactly one slash before
        // worldviewer.html.
        _worldViewerAddress = worldViewerAddress.TrimEnd('/');

        var projectViewerAddress = _configuration["ExternalClients:ProjectViewer:Address"];
        if (string.IsNullOrWhiteSpace(projectViewerAddress))
        {
            throw new InvalidOperationException(
                "Missing configuration value: ExternalClients:ProjectViewer:Address");
        }

        _projectViewerAddress = projectViewerAddress.TrimEnd('/');
    }

    public string GetProjectShareUrl(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        // The token is escaped so characters such as & or = cannot break the query; a null or
        // whitespace-only token throws before this line.
        return $"{_projectViewerAddress}?token={Uri.EscapeDataString(token)}";
    }
    
    public string? GetWorldShareUrl(string url, MediaKind mediaKind)
    {
        if (mediaKind != MediaKind.Splats)
        {
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        var segments = uri.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();

        var splatsIndex = Array.FindIndex(
            segments,
            segment => string.Equals(segment, "splats", StringComparison.OrdinalIgnoreCase));

        // The path needs a "splats" segment (the first match, in any case) that is not the first
        // segment and has another segment after it. Example: /x/{g1}/splats/{g2}.spz splits to [x,
        // g1, splats, g2.spz], so splatsIndex is 2, id1 is g1 and id2 is g2.
        if (segments.Length < 2 ||
            splatsIndex <= 0 ||
            splatsIndex + 1 >= segments.Length)
        {
            return null;
        }

        // id1 is taken from the second segment wherever "splats" appears; if "splats" is itself
        // that segment, the GUID check below rejects it.
        var id1 = segments[1];
        var id2 = Path.GetFileNameWithoutExtension(segments[splatsIndex + 1]);

        if (!Guid.TryParse(id1, out _) || !Guid.TryParse(id2, out _))
        {
            return null;
        }

        return $"{_worldViewerAddress}/worldviewer.html?id1={Uri.EscapeDataString(id1)}&id2={Uri.EscapeDataString(id2)}";
    }
}
