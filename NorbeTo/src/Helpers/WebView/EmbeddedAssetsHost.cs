/*
 * Serves resources embedded in an assembly to a WebView2 as responses under a URL prefix, so pages
 * load with no files on disk and no server. The factory checks its arguments and reads every
 * matching manifest resource into memory once. The constructor registers a request filter and a
 * handler. Each request maps its path to a dot-separated key, which is looked up in that table to
 * answer with the bytes (200) or with 404. Dispose unhooks the handler.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace NorbeTo.Helpers.WebView;

/// <summary>
/// Very small helper to serve embedded files via a virtual host (app.local)
/// without a local web server. It intercepts requests to the virtual host
/// and returns bytes baked into the assembly.
///
/// Usage:
///   var host = EmbeddedAssetsHost.HostFromAssembly(
///       webView.CoreWebView2,
///       "https://app.local/",
///       Assembly.GetExecutingAssembly(),
///       "MyApp.wwwroot."
///   );
/// 
/// Keep the instance alive as long as the view exists (hold a field).
/// </summary>
public sealed class EmbeddedAssetsHost : IDisposable
{
    private readonly CoreWebView2 _core;
    private readonly string _urlPrefix; // e.g. "https://app.local/"
    /// <summary>
    /// Keys are the resource names after the marker, compared case-insensitively, so a request for
    /// "css/site.css" finds the entry "css.site.css".
    /// </summary>
    private readonly Dictionary<string, (byte[] Data, string ContentType)> _assets;
    private bool _disposed;

    private EmbeddedAssetsHost(CoreWebView2 core, string urlPrefix, Dictionary<string, (byte[], string)> assets)
    {
        _core = core;
        // The slash is added before the filter and the prefix check are built, so prefixes given
        // with or without one behave alike.
        _urlPrefix = EnsureTrailingSlash(urlPrefix);
        _assets = assets;

        // Filter only requests that start with our virtual host
        _core.AddWebResourceRequestedFilter(_urlPrefix + "*", CoreWebView2WebResourceContext.All);
        _core.WebResourceRequested += OnWebResourceRequested;
    }

    public static EmbeddedAssetsHost HostFromAssembly(
        CoreWebView2 core,
        string urlPrefix,
        Assembly assembly,
        string resourceMarker)
    {
        if (core is null) throw new ArgumentNullException(nameof(core));
        if (assembly is null) throw new ArgumentNullException(nameof(assembly));
        if (string.IsNullOrWhiteSpace(urlPrefix)) throw new ArgumentException("Url prefix is required.", nameof(urlPrefix));
        if (string.IsNullOrWhiteSpace(resourceMarker)) throw new ArgumentException("Resource marker is required.", nameof(resourceMarker));

        var assets = LoadAssets(assembly, resourceMarker);
        return new EmbeddedAssetsHost(core, urlPrefix, assets);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        _core.WebResourceRequested -= OnWebResourceRequested;
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            // A malformed URI throws, and the catch swallows it, leaving the response unset.
            var uri = new Uri(e.Request.Uri);
            // The event also fires for any other filters registered on the same core, so requests
            // outside this prefix are left untouched.
            if (!uri.AbsoluteUri.StartsWith(_urlPrefix, StringComparison.OrdinalIgnoreCase))
                return;

            // Map "https://app.local/index.html" -> "index.html"
            var path = uri.AbsolutePath;
            if (string.IsNullOrWhiteSpace(path) || path == "/")
                path = "/index.html";

            // Folders become dots to match embedded resource names: "/img/logo.png" becomes
            // "img.logo.png", and "/" becomes "index.html". Query strings are not part of
            // AbsolutePath, so they are ignored.
            var key = path.TrimStart('/').Replace('/', '.').Replace('\\', '.');
            if (string.IsNullOrWhiteSpace(key))
                key = "index.html";

            if (!_assets.TryGetValue(key, out var asset))
            {
                var notFound = _core.Environment.CreateWebResourceResponse(
                    new MemoryStream(Array.Empty<byte>()),
                    404,
                    "Not Found",
                    "Content-Type: text/plain; charset=utf-8"
                );
                e.Response = notFound;
                return;
            }

            // The stream wraps the cached array read-only, so a response cannot change the shared
            // bytes, and no-cache makes the browser revalidate on every load.
            var ms = new MemoryStream(asset.Data, writable: false);
            var headers = $"Content-Type: {asset.ContentType}\r\nCache-Control: no-cache\r\n";
            var response = _core.Environment.CreateWebResourceResponse(ms, 200, "OK", headers);
            e.Response = response;
        }
        catch
        {
            // Never throw out of the event handler
        }
    }

    private static Dictionary<string, (byte[] Data, string ContentType)> LoadAssets(Assembly asm, string marker)
    {
        // Later resources that reduce to the same key, ignoring case, overwrite earlier ones.
        var map = new Dictionary<string, (byte[], string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var resName in asm.GetManifestResourceNames())
        {
            // The marker may appear anywhere in the name, and everything after its first
            // occurrence becomes the key. With the marker "App.wwwroot.", the resource
            // "App.wwwroot.js.main.js" is stored as "js.main.js".
            var idx = resName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;

            // Turn "<marker>index.html" into "index.html" and keep the remainder of the path
            var trimmed = resName[(idx + marker.Length)..];
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            using var stream = asm.GetManifestResourceStream(resName);
            if (stream is null) continue;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);

            var contentType = GuessContentType(trimmed);

            // Store with a path-like key using "."
            map[trimmed] = (ms.ToArray(), contentType);
        }

        return map;
    }

    private static string EnsureTrailingSlash(string urlPrefix)
    {
        // Expect something like "https://app.local/"
        return urlPrefix.EndsWith("/", StringComparison.Ordinal) ? urlPrefix : urlPrefix + "/";
    }

    /// <summary>
    /// Matches only on the lowercased extension. Unknown types, like .hdr files, are served as
    /// application/octet-stream.
    /// </summary>
    private static string GuessContentType(string path)
    {
        path = path.ToLowerInvariant();
        if (path.EndsWith(".html")) return "text/html; charset=utf-8";
        if (path.EndsWith(".js")) return "text/javascript; charset=utf-8";
        if (path.EndsWith(".css")) return "text/css; charset=utf-8";
        if (path.EndsWith(".hdr")) return "application/octet-stream";
        if (path.EndsWith(".png")) return "image/png";
        if (path.EndsWith(".jpg") || path.EndsWith(".jpeg")) return "image/jpeg";
        if (path.EndsWith(".svg")) return "image/svg+xml";
        if (path.EndsWith(".ico")) return "image/x-icon";
        if (path.EndsWith(".json")) return "application/json; charset=utf-8";
        return "application/octet-stream";
    }
}
