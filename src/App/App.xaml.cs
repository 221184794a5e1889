/*
 * Registers the application's services with Microsoft.Extensions.DependencyInjection in two
 * extension methods, one for the core services and one for the WPF layer. Nearly every
 * registration is a singleton, so all consumers of a provider share one instance, and
 * SopComposerViewModel is the only transient. Factory lambdas run only when a service is first
 * resolved, so the call order of the two methods does not matter as long as both run before the
 * provider resolves anything. SyncEngine and TrayHostedService are registered as hosted services,
 * which the host starts and stops.
 */
using MelbeNor.AI;
using MelbeNor.Capture;
using MelbeNor.Core;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Core.Terms;
using MelbeNor.Ipc;
using MelbeNor.NativeMessaging;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.Recording;
using MelbeNor.UI.Drawings;
using MelbeNor.UI.Main;
using MelbeNor.UI.Overlays;
using MelbeNor.UI.Record;
using MelbeNor.UI.Screenshot;
using MelbeNor.UI.Sop;
using MelbeNor.UI.Tray;
using MelbeNor.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace MelbeNor.App;

/// <summary>
/// Extension-Methoden für die Service-Registrierung. Alle Dienste werden
/// explizit hier registriert.
/// </summary>
internal static class ServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so the call can be chained with AddCaldafenWpfUi.
    /// </summary>
    internal static IServiceCollection AddCaldafenCore(this IServiceCollection services)
    {
        services.AddSingleton<ICredentialStore, CredentialStore>();
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IOdooApiClient, OdooApiClient>();
        services.AddSingleton<IPendingDataStore, PendingDataStore>();
        // The factory passes exactly the settings store and a typed logger, and it runs once, on
        // first resolution of ITourLocalStore.
        services.AddSingleton<ITourLocalStore>(sp => new TourLocalStore(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TourLocalStore>>()));
        services.AddSingleton<Core.IActivityMonitor, ActivityMonitor>();
        // The tracker is registered under its concrete type, and the next line maps the interface
        // onto that registration, so both lookups yield one shared instance.
        services.AddSingleton<ForegroundAppTracker>();
        // A plain AddSingleton<IForegroundAppTracker, ForegroundAppTracker> here would create a
        // second, separate tracker alongside the concrete one.
        services.AddSingleton<Core.IForegroundAppTracker>(sp => sp.GetRequiredService<ForegroundAppTracker>());
        services.AddSingleton<IScreenCaptureManager, ScreenCaptureManager>();
        services.AddSingleton<TrackingState>();
        services.AddSingleton<TimeTrackingController>();
        services.AddSingleton<SyncEngine>();
        // Forwarding to the SyncEngine singleton means the host starts and stops the same instance
        // that SopViewModel receives, whereas AddHostedService<SyncEngine>() would build an
        // independent one.
        services.AddHostedService(sp => sp.GetRequiredService<SyncEngine>());
        services.AddSingleton<NativeMessagingHost>();
        services.AddSingleton<NativeMessagingRegistrar>();
        services.AddSingleton<ExtensionConnectionMonitor>();
        services.AddSingleton<TermsService>();
        // IPC-Bridge Native-Host ↔ App-GUI
        services.AddSingleton<GuiNmBridge>();
        // Browser-OAuth-Login gegen die Odoo-Instanz.
        services.AddSingleton<MelbeNor.Network.CaldafenAuthService>();
        services.AddSingleton<Core.Auth.AuthSession>();
        return services;
    }

    /// <summary>
    /// Registers the WPF layer. It resolves ISettingsStore, IOdooApiClient, SyncEngine and others
    /// from the core set, so AddCaldafenCore must also be called before the provider resolves
    /// anything.
    /// </summary>
    internal static IServiceCollection AddCaldafenWpfUi(this IServiceCollection services)
    {
        // Tour-Recorder
        services.AddSingleton<TourRecorderCoordinator>();
        services.AddSingleton<TourRecordingController>();
        services.AddSingleton<SpeechCaptionService>();
        // This single CaptureEngine is shared by ScreenshotViewModel and by each transient
        // SopComposerViewModel.
        services.AddSingleton(sp => new CaptureEngine(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CaptureEngine>>()));
        services.AddSingleton<CaptureStore>();
        services.AddSingleton<OcrEngine>();
        services.AddSingleton<AIDescriptionService>();
        // The order of the arguments must match the constructor's parameters, with
        // AIDescriptionService last.
        services.AddSingleton<ScreenshotViewModel>(sp => new ScreenshotViewModel(
            sp.GetRequiredService<CaptureEngine>(),
            sp.GetRequiredService<CaptureStore>(),
            sp.GetRequiredService<OcrEngine>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ScreenshotViewModel>>(),
            sp.GetRequiredService<AIDescriptionService>()));
        // RecordingStore als Singleton im DI: alle Ansichten müssen dieselbe Instanz sehen.
        services.AddSingleton<RecordingStore>(sp => new RecordingStore(sp.GetRequiredService<ISettingsStore>()));
        services.AddSingleton(sp => new RecordViewModel(
            sp.GetRequiredService<RecordingStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RecordViewModel>>()));
        // The SyncEngine passed here is the same instance the host runs through the hosted-service
        // registration above.
        services.AddSingleton<SopViewModel>(sp => new SopViewModel(
            sp.GetRequiredService<ITourLocalStore>(),
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<SyncEngine>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SopViewModel>>()));
        // Composer-Fenster: jeweils neue Instanz pro Aufruf
        services.AddTransient<SopComposerViewModel>(sp => new SopComposerViewModel(
            sp.GetRequiredService<ITourLocalStore>(),
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<CaptureEngine>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SopComposerViewModel>>()));
        // Being a singleton, the drawings view model and its state survive for the lifetime of the
        // provider.
        services.AddSingleton(sp => new DrawingsViewModel(
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DrawingsViewModel>>(),
            sp.GetRequiredService<ICredentialStore>()));
        // The toolbar receives the same TrackingState singleton that MainWindow gets.
        services.AddSingleton(sp => new QuickAccessToolbar(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<TrackingState>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<QuickAccessToolbar>>()));
        services.AddSingleton<ScheduledCaptureService>();
        services.AddSingleton<GlobalHotkeyManager>();
        services.AddSingleton(sp => new AutoUpdater(
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AutoUpdater>>()));
        services.AddSingleton<MouseHighlightOverlay>();
        services.AddSingleton<KeystrokeDisplayOverlay>();
        services.AddSingleton<MenuBarViewModel>();
        services.AddSingleton<AvatarService>();
        // As a singleton, repeated resolutions return the same window, and AuthSession and
        // ICredentialStore come from the core registrations.
        services.AddSingleton(sp => new MelbeNor.UI.Main.MainWindow(
            sp.GetRequiredService<TrackingState>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ICredentialStore>(),
            sp.GetRequiredService<MelbeNor.Core.Auth.AuthSession>(),
            sp.GetRequiredService<AvatarService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MelbeNor.UI.Main.MainWindow>>()));
        // The host constructs this service when it starts, which resolves whatever singletons its
        // constructor needs at that point.
        services.AddHostedService<TrayHostedService>();
        return services;
    }
}
