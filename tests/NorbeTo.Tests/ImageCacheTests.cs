using System.Net;
using System.Net.Sockets;
using NodeEditor.Wpf.Services;
using Xunit;

namespace NorbeTo.Tests;

/// <summary>
/// The node-image cache: ImageCachePaths is process-wide, so every test of it lives in this class
/// and runs one after another.
/// </summary>
public sealed class ImageCacheTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norbeto-cache-").FullName;
    private string CacheDir => Path.Combine(_root, "cache");

    /// <summary>
    /// Each test points the process-wide cache at its own temporary folder.
    /// </summary>
    public ImageCacheTests() => ImageCachePaths.Configure(CacheDir);

    public void Dispose()
    {
        // An empty folder turns the cache off, as the last check of
        // Sources_ThatCannotBeCached_GiveNoPath shows.
        ImageCachePaths.Configure("");
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task LocalImage_IsCopiedOnceUnderTheHashOfItsFullPath()
    {
        var source = Path.Combine(_root, "photo.PNG");
        File.WriteAllBytes(source, [1, 2, 3]);

        var cached = await ImageCacheResolver.GetCachedPathAsync(source, CancellationToken.None);

        // The file name is the SHA-256 hex of the full path, with the source's extension kept as
        // written.
        Assert.Equal(Path.Combine(CacheDir, Hashing.ToSha256Hex(source) + ".PNG"), cached);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(cached!));
        // The same file written as a file URI or with a detour shares the entry.
        Assert.Equal(cached, ImageCachePaths.TryResolveExistingCachePath(new Uri(source).AbsoluteUri));
        // The path is resolved before hashing, so "x" followed by ".." leads to the same entry.
        Assert.Equal(cached, ImageCachePaths.TryBuildCachePath(Path.Combine(_root, "x", "..", "photo.PNG")));

        // The entry is keyed by path, not content, so the changed file is not copied again.
        File.WriteAllBytes(source, [9]);
        Assert.Equal([1, 2, 3], File.ReadAllBytes((await ImageCacheResolver.GetCachedPathAsync(source, CancellationToken.None))!));
        Assert.Single(Directory.GetFiles(CacheDir));
    }

    [Fact]
    public void Sources_ThatCannotBeCached_GiveNoPath()
    {
        Assert.Null(ImageCachePaths.TryBuildCachePath("relative/photo.png"));
        Assert.Null(ImageCachePaths.TryBuildCachePath("pack://application:,,,/Images/a.png"));
        Assert.Null(ImageCachePaths.TryBuildCachePath(" "));
        // A URL with no extension is stored as ".img".
        Assert.EndsWith(".img", ImageCachePaths.TryBuildCachePath("https://host/image"));

        ImageCachePaths.Configure("");
        Assert.Null(ImageCachePaths.TryBuildCachePath("https://host/a.png"));
    }

    [Fact]
    public async Task RemoteImage_IsDownloadedByItsUrlAndAMissingOneGivesNull()
    {
        // Binding to port 0 and then stopping gives a free port for the HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                lock (requests) requests.Add(context.Request.RawUrl!);
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/img/a.jpg" ? 200 : 404;
                if (context.Response.StatusCode == 200) await context.Response.OutputStream.WriteAsync(new byte[] { 7, 8 });
                context.Response.Close();
            }
        });

        var url = $"http://127.0.0.1:{port}/img/a.jpg?size=2";
        var cached = await ImageCacheResolver.GetCachedPathAsync(url, CancellationToken.None);
        var again = await ImageCacheResolver.GetCachedPathAsync(url, CancellationToken.None);
        var missing = await ImageCacheResolver.GetCachedPathAsync($"http://127.0.0.1:{port}/missing.png", CancellationToken.None);

        // The whole URL, query included, is hashed, and the extension comes from the path.
        Assert.Equal(Path.Combine(CacheDir, Hashing.ToSha256Hex(url) + ".jpg"), cached);
        Assert.Equal(cached, again);
        Assert.Equal([7, 8], File.ReadAllBytes(cached!));
        Assert.Null(missing);
        // The second lookup is served from the cache and sends no request.
        Assert.Equal(["/img/a.jpg?size=2", "/missing.png"], requests);
        // The missing image leaves no file.
        Assert.Single(Directory.GetFiles(CacheDir));
    }
}
