using NorbeTo.Core;
using Serilog;
using Velopack;

namespace NorbeTo;

/// <summary>
/// The program's start: Velopack's install and update hooks run first (they may end the process
/// or restart it into a new version), then the WPF application.
/// </summary>
public static class Program
{
    /// <summary>
    /// True on the first run after an install or an update, so the main window brings the
    /// installed CAD plug-ins up to this version.
    /// </summary>
    public static bool ShouldUpdatePluginsOnStartup { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnFirstRun(_ => ShouldUpdatePluginsOnStartup = true)
            .OnRestarted(_ => ShouldUpdatePluginsOnStartup = true)
            .Run();

        // The host's logging hands every entry to this logger (AddSerilog in App).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.AppDataRuntimePath, "logs", "log-.txt"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
