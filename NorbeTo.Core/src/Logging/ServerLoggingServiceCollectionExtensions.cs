using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeTo.Core.Logging;

public static class ServerLoggingServiceCollectionExtensions
{
    /// <summary>
    /// Upload of the app's log entries to the server: the options (section
    /// ServerLoggingOptions.SectionName), the queue the logger provider fills, the background
    /// service that sends it and its transport over the "ClientLogs" client.
    /// </summary>
    public static IServiceCollection AddServerLogging(this IServiceCollection services, IConfiguration configuration)
    {
        services
            .AddOptions<ServerLoggingOptions>()
            .Bind(configuration.GetSection(ServerLoggingOptions.SectionName))
            .ValidateOnStart();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<ServerLoggingOptions>, ServerLoggingOptionsValidator>());
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<ServerLogQueue>();
        services.AddSingleton<IServerLogTransport, ServerLogTransport>();
        services.AddHostedService<ServerLogSendingService>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ServerLoggerProvider>());

        // Its own client, outside the "Server" handlers: the transport sets the token itself, and a
        // 401 on a log upload must not sign the user out.
        var serverAddress = configuration["ExternalClients:Server:Address"];
        services.AddHttpClient(ServerLogTransport.HttpClientName, client =>
        {
            if (!string.IsNullOrWhiteSpace(serverAddress))
                client.BaseAddress = new Uri(serverAddress);
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        return services;
    }
}
