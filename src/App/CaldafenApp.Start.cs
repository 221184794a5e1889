using System.Threading;
using MelbeNor.Core;
using MelbeNor.Ipc;
using MelbeNor.NativeMessaging;
using MelbeNor.Persistence;
using MelbeNor.UI.Main;
using MelbeNor.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Velopack;

namespace MelbeNor.App;

/// <summary>
/// The program's start: <see cref="StartupArbiter"/> decides the mode, and each mode runs here.
/// </summary>
public partial class CaldafenApp
{
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "logs");

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's install and update hooks run (and exit) here, and UpdateManager works only
        // after it.
        VelopackApp.Build().Run();
        // A file only: in the browser's host mode stdout carries the protocol.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(LogDirectory, "melbenor-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();
        try
        {
            var mode = StartupArbiter.Decide(args);
            Log.Information("Starting in {Mode} mode", mode);
            return mode switch
            {
                StartupMode.NativeMessagingHost => RunNativeMessagingHost(),
                StartupMode.ProtocolActivation => RunTray(LinkHandOff(args.First(a => a.StartsWith("caldafen-desktop://", StringComparison.OrdinalIgnoreCase)))),
                StartupMode.FileOpen => RunTray(() => GuiNmBridge.SendOpenFileAsync(StartupArbiter.TryGetOpenablePath(args)!)),
                // AlreadyRunning finds the mutex taken and hands over to the running tray.
                _ => RunTray(null),
            };
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// The sign-in callback completes the login through CaldafenAuthService; the settings link
    /// opens the Settings section; any other link is a connect link to a server. All reach the
    /// tray through its pipe.
    /// </summary>
    private static Func<Task> LinkHandOff(string link)
    {
        var host = Uri.TryCreate(link, UriKind.Absolute, out var uri) ? uri.Host : "";
        if (host.Equals("auth-callback", StringComparison.OrdinalIgnoreCase))
            return () => GuiNmBridge.SendAuthCallbackAsync(link);
        if (host.Equals("settings", StringComparison.OrdinalIgnoreCase))
            return () => GuiNmBridge.SendOpenWindowAsync("settings");
        return () => GuiNmBridge.SendConnectAsync(link);
    }

    /// <summary>
    /// Started by the browser: no window, no mutex and no host (SyncEngine would start); the
    /// protocol runs over stdin/stdout until stdin closes.
    /// </summary>
    private static int RunNativeMessagingHost()
    {
        using var provider = new ServiceCollection()
            .AddLogging(b => b.AddSerilog())
            .AddCaldafenCore()
            .BuildServiceProvider();
        provider.GetRequiredService<IActivityMonitor>().Start();
        var host = provider.GetRequiredService<NativeMessagingHost>();
        host.Bridge = provider.GetRequiredService<GuiNmBridge>();
        host.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        return 0;
    }

    /// <summary>
    /// Becomes the tray process, then runs <paramref name="handOff"/> against its own pipe. When
    /// another process holds the single-instance mutex, hands over to it instead (by default it
    /// shows its window) and exits.
    /// </summary>
    private static int RunTray(Func<Task>? handOff)
    {
        using var mutex = new Mutex(true, StartupArbiter.MutexName, out var created);
        if (!created)
        {
            (handOff ?? (() => GuiNmBridge.SendOpenWindowAsync("screenshot")))().GetAwaiter().GetResult();
            return 0;
        }

        using var host = new HostBuilder()
            .UseSerilog()
            .ConfigureServices(services => services.AddCaldafenCore().AddCaldafenWpfUi())
            .Build();
        var app = new CaldafenApp(host.Services);
        var settings = host.Services.GetRequiredService<ISettingsStore>();
        ThemeManager.ApplyFromSettings(settings);
        CrashReporting.StartIfConfigured(settings.GetBool("crash_reports_enabled"));
        app.DispatcherUnhandledException += (_, e) => CrashReporting.CaptureUnhandled(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) CrashReporting.CaptureUnhandled(ex);
        };

        // The windows belong to this (UI) thread, so the main window is built here; the hosted
        // services then start off it, and the tray does its UI work through the dispatcher.
        host.Services.GetRequiredService<MainWindow>();
        app.Startup += async (_, _) =>
        {
            try
            {
                await Task.Run(() => host.StartAsync());
                if (handOff is not null) await handOff();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Start-up failed");
                app.Shutdown(1);
            }
        };
        app.Exit += (_, _) => host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        return app.Run();
    }
}
