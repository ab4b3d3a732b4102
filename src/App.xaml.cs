/*
 * Starts the WPF application. It stops early if SecurityGuard.RunChecks fails or another instance
 * already holds the named mutex. Otherwise it prepares a per-user log folder, configures Serilog,
 * registers singletons in a DI container, starts the watchdog and shows the main window. OnExit
 * then cancels the watchdog, disposes ApiService, flushes logs and releases the mutex.
 */
using System.IO;
using System.Windows;
using System.Threading;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using aldeZa.Services;
using aldeZa.Services.Api;
using aldeZa.Services.Simulator;
using aldeZa.Services.Flight;
using aldeZa.Helpers;

namespace aldeZa;

/// <summary>
/// App lifecycle: single-instance enforcement, security checks,
/// structured logging, update cleanup, DI container.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned only once the provider is built in OnStartup, so it stays null after an early
    /// return; OnExit therefore reads it with ?.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// Held for the whole process lifetime so a second launch gets createdNew false; it is static
    /// so OnExit can release it.
    /// </summary>
    private static Mutex? _instanceMutex;
    private CancellationTokenSource? _appCts;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Pre-flight security checks.
        if (!SecurityGuard.RunChecks())
        {
            MessageBox.Show(
                "This application cannot run in a debug environment.",
                "fenreRix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Single instance enforcement.
        _instanceMutex = new Mutex(true, @"Global\fenreRix_Client", out bool createdNew);
        if (!createdNew)
        {
            // This instance does not own the existing mutex, so it is disposed without release and
            // nulled so OnExit skips ReleaseMutex.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            MessageBox.Show("fenreRix is already running.", "fenreRix",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Setup structured logging: Serilog writes to file.
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "fenreRix", "logs");
        Directory.CreateDirectory(logDir);

        // Runs before the logger exists, and its empty catch swallows every error, so a locked
        // file never stops startup.
        CleanupOldLogs(logDir, daysToKeep: 10);

        // Files roll daily and at 5 MB (5 * 1024 * 1024 = 5,242,880 bytes), keeping at most 10.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(logDir, "fenrerix-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                fileSizeLimitBytes: 5 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // Clean up any leftover .old files from a previous auto-update.
        UpdateService.CleanupOldFiles();

        // ── DI container ──────────────────────────────────────────
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();

        // Security watchdog.
        _appCts = new CancellationTokenSource();
        SecurityGuard.StartWatchdog(_appCts.Token);

        new Views.MainWindow().Show();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Core services
        services.AddSingleton<ApiService>();

        // Simulator adapters
        services.AddSingleton<SimConnectAdapter>();
        services.AddSingleton<FsuipcAdapter>();
        services.AddSingleton<XPlaneAdapter>();

        // Orchestration
        services.AddSingleton<SimulatorConnectionManager>();
        services.AddSingleton<FlightStateStore>();
        services.AddSingleton<FlightManager>();
        services.AddSingleton<ChecklistService>();
    }

    /// <summary>
    /// Remove log files older than the retention period.
    /// </summary>
    static void CleanupOldLogs(string logDir, int daysToKeep)
    {
        try
        {
            // With daysToKeep 10, a file last written 11 days ago is deleted and one written 9
            // days ago is kept.
            var cutoff = DateTime.UtcNow.AddDays(-daysToKeep);
            foreach (var file in Directory.GetFiles(logDir, "fenrerix-*.log"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _appCts?.Cancel();
        _appCts?.Dispose();

        // Clean up API resources
        if (Services?.GetService(typeof(ApiService)) is IDisposable api) api.Dispose();

        Log.CloseAndFlush();
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
