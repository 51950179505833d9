using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.ExternalClients;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Logging;
using NorbeTo.Infrastructure.Windows;

namespace NorbeTo.Tests;

/// <summary>
/// Core's services as the app registers them, with a test handler in place of the server, for the
/// tests that run Core's jobs.
/// </summary>
internal static class TestServices
{
    [ModuleInitializer]
    internal static void KeepUserDataInTemp() =>
        // The token store (user.config under LocalApplicationData) goes to a temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norbeto-tests").FullName);

    internal sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];
        public IEnumerable<string> Paths => Requests.Select(r => $"{r.Request.Method} {r.Request.RequestUri!.PathAndQuery}");

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            Requests.Add((request, body));
            return answer(request, body);
        }
    }

    private sealed class PlainProtection : IDataProtection
    {
        public string Encrypt(string token) => token;
        public string Decrypt(string encryptedToken) => encryptedToken;
    }

    internal static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(body) };

    internal static string Jwt(string userId, DateTime expires)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." +
               Part($"{{\"sub\":\"{userId}\",\"exp\":{new DateTimeOffset(expires).ToUnixTimeSeconds()}}}") + ".";
    }

    /// <summary>
    /// Stores a token of user-1 for the next hour, as a sign-in does, and returns it.
    /// </summary>
    internal static string SignIn(IServiceProvider provider)
    {
        var token = Jwt("user-1", DateTime.UtcNow.AddHours(1));
        provider.GetRequiredService<IJwtManager>().SaveToken(new AuthToken(token, "r1", DateTime.UtcNow.AddDays(1)));
        return token;
    }

    /// <summary>
    /// Core's registrations as the app makes them, over the app's settings and the given ones, with
    /// the test's server as the primary handler of the server, token-refresh and log clients; the
    /// app's own services come from more. DPAPI is Windows-only, so the token store encrypts with
    /// a plain protection here. Each provider starts signed out, whatever an earlier test stored.
    /// </summary>
    internal static ServiceProvider CoreServices(FakeServer server, Action<IServiceCollection>? more = null, params (string Key, string Value)[] settings)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "app", "appsettings.json"))
            .AddInMemoryCollection([new("ExternalClients:Server:Address", "http://server.test/")])
            .AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value)))
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.RegisterCoreServices(configuration);
        services.RegisterWindowsInfrastructure();
        services.AddSingleton<IDataProtection, PlainProtection>();
        foreach (var name in new[] { HttpClientNames.Server, HttpClientNames.TokenRefresher, ServerLogTransport.HttpClientName })
            services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(() => server);
        more?.Invoke(services);
        var provider = services.BuildServiceProvider();
        provider.GetRequiredService<IJwtManager>().RemoveToken();
        return provider;
    }
}
