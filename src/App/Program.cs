/*
 * Builds the dependency-injection container in two extension methods that each add registrations
 * and return the same collection for chaining. The core method adds storage, tracking, capture,
 * sync, native messaging, terms and auth services. The UI method adds view models, overlays, the
 * main window and the tray hosted service, and its factories resolve core services, so both
 * methods must be called on one collection. Most entries are singletons, so every consumer that
 * resolves such a type shares one instance for the container's lifetime, and factory lambdas run
 * only when their type is first resolved.
 */
using MelbeNor.AI;
using MelbeNor.Annotation;
using MelbeNor.Capture;
using MelbeNor.Core;
using MelbeNor.Core.Auth;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Core.Terms;
using MelbeNor.Dcr;
using MelbeNor.Ipc;
using MelbeNor.NativeMessaging;
using MelbeNor.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MelbeNor.Persistence;
using MelbeNor.Recording;
using MelbeNor.UI.Drawings;
using MelbeNor.UI.Main;
using MelbeNor.UI.Overlays;
using MelbeNor.UI.Record;
using MelbeNor.UI.Report;
using MelbeNor.UI.Screenshot;
using MelbeNor.UI.Sop;
using MelbeNor.UI.Tray;
using MelbeNor.Utilities;

namespace MelbeNor.App;

/// <summary>DI composition helpers.</summary>
internal static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registration order inside this method has no effect on resolution, because the container
    /// resolves by type on demand; only the relative order of hosted services matters.
    /// </summary>
    internal static IServiceCollection AddCaldafenCore(this IServiceCollection services)
    {
        // Persistence
        services.AddSingleton<ICredentialStore,      CredentialStore>();
        services.AddSingleton<ISettingsStore,        SettingsStore>();
        services.AddSingleton<IOdooApiClient,        OdooApiClient>();
        services.AddSingleton<IPendingDataStore,     PendingDataStore>();
        // The factory passes the settings store and a typed logger by hand, so resolving throws if
        // no ILogger<TourLocalStore> is available from the container.
        services.AddSingleton<ITourLocalStore>(sp =>
            new TourLocalStore(
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TourLocalStore>>()));

        // Tracking
        services.AddSingleton<IActivityMonitor,       ActivityMonitor>();
        // The concrete type is the one singleton, and the interface registration below forwards to
        // it, so both resolve the same tracker. Registering the interface with its own
        // implementation type would create a second, independent instance.
        services.AddSingleton<ForegroundAppTracker>();
        services.AddSingleton<IForegroundAppTracker>(sp => sp.GetRequiredService<ForegroundAppTracker>());

        // Capture
        services.AddSingleton<IScreenCaptureManager, ScreenCaptureManager>();

        // Timer
        services.AddSingleton<TrackingState>();
        services.AddSingleton<TimeTrackingController>();

        // Network (SopFileSync after IOdooApiClient for filestore uploads.)
        services.AddSingleton<SopFileSync>(sp =>
        {
            // SopFileSync is built by hand. The uploader wraps the API client and an upload store
            // at its default root, and the whoami call is passed as a method-group delegate. The
            // key lambda reads the settings each time it is invoked, so a server URL of srv and a
            // database of db yield srv|db.
            var api      = sp.GetRequiredService<IOdooApiClient>();
            var settings = sp.GetRequiredService<ISettingsStore>();
            var uploader = new FileUploader(api, new SyncUploadStore(SyncUploadStore.DefaultRoot));
            return new SopFileSync(
                uploader,
                api.GetWhoAmIAsync,
                () => settings.ServerUrl + "|" + settings.Database,
                null);
        });
        // One SyncEngine is registered as a singleton, and the hosted-service factory hands back
        // that same instance. The engine the host starts is therefore the one SopViewModel
        // receives, whereas AddHostedService<SyncEngine>() without the factory would construct a
        // separate copy.
        services.AddSingleton<SyncEngine>();
        services.AddHostedService<SyncEngine>(sp => sp.GetRequiredService<SyncEngine>());

        // Native messaging
        services.AddSingleton<NativeMessagingHost>();
        services.AddSingleton<NativeMessagingRegistrar>();
        services.AddSingleton<ExtensionConnectionMonitor>();

        // Capture terms cache
        services.AddSingleton<TermsService>();

        // IPC bridge and auth session
        services.AddSingleton<GuiNmBridge>();
        services.AddSingleton<CaldafenAuthService>();
        services.AddSingleton<AuthSession>();

        return services;
    }

    /// <summary>
    /// Registers the WPF layer. Its factories use GetRequiredService for services added by
    /// AddCaldafenCore, which must also be called, or resolving these throws.
    /// </summary>
    internal static IServiceCollection AddCaldafenWpfUi(this IServiceCollection services)
    {
        services.AddSingleton<TourRecorderCoordinator>();
        services.AddSingleton<TourRecordingController>();
        services.AddSingleton<SpeechCaptionService>();

        // Screenshot editor
        services.AddSingleton<CaptureEngine>(sp => new CaptureEngine(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CaptureEngine>>()));
        services.AddSingleton<CaptureStore>();
        services.AddSingleton<OcrEngine>();
        services.AddSingleton<SopPersonalDataRedactor>();
        services.AddSingleton<AIDescriptionService>();
        // As a singleton, one screenshot view model and its state live for the whole container
        // lifetime.
        services.AddSingleton<ScreenshotViewModel>(sp => new ScreenshotViewModel(
            sp.GetRequiredService<CaptureEngine>(),
            sp.GetRequiredService<CaptureStore>(),
            sp.GetRequiredService<OcrEngine>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ScreenshotViewModel>>(),
            sp.GetRequiredService<AIDescriptionService>()));

        services.AddSingleton<RecordingStore>(sp => new RecordingStore(sp.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<RecordViewModel>(sp => new RecordViewModel(
            sp.GetRequiredService<RecordingStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RecordViewModel>>()));

        // Shares the SyncEngine singleton with the hosted service, and the redactor singleton with
        // every SOP composer instance.
        services.AddSingleton<SopViewModel>(sp => new SopViewModel(
            sp.GetRequiredService<ITourLocalStore>(),
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<SyncEngine>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SopViewModel>>(),
            sp.GetRequiredService<SopPersonalDataRedactor>()));
        // Transient — a new instance per request.
        services.AddTransient<SopComposerViewModel>(sp => new SopComposerViewModel(
            sp.GetRequiredService<ITourLocalStore>(),
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<CaptureEngine>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SopComposerViewModel>>(),
            sp.GetRequiredService<SopFileSync>(),
            sp.GetRequiredService<SopPersonalDataRedactor>()));

        // Drawings
        services.AddSingleton<DrawingsViewModel>(sp => new DrawingsViewModel(
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DrawingsViewModel>>(),
            sp.GetRequiredService<ICredentialStore>()));

        // Daily report (DCR)
        services.AddSingleton<INetworkStatus, SystemNetworkStatus>();
        // INetworkStatus is registered just above, but the order does not matter here, because the
        // factory runs only when the view model is first resolved.
        services.AddSingleton<DailyReportViewModel>(sp => new DailyReportViewModel(
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<INetworkStatus>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DailyReportViewModel>>()));

        // The toolbar gets the same TrackingState instance that the core registrations expose, so
        // it sees the state held there.
        services.AddSingleton<QuickAccessToolbar>(sp => new QuickAccessToolbar(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<TrackingState>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<QuickAccessToolbar>>()));

        // Global hotkeys & background services
        services.AddSingleton<ScheduledCaptureService>();
        services.AddSingleton<GlobalHotkeyManager>();
        services.AddSingleton<AutoUpdater>(sp => new AutoUpdater(
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AutoUpdater>>(),
            sp.GetRequiredService<IOdooApiClient>(),
            sp.GetRequiredService<ISettingsStore>(),
            null,
            true));
        services.AddSingleton<MouseHighlightOverlay>();
        services.AddSingleton<KeystrokeDisplayOverlay>();

        // UI/Tray & Main Window
        services.AddSingleton<MenuBarViewModel>();
        services.AddSingleton<AvatarService>();
        // The main window is created once, on first resolution, with the shared auth session and
        // tracking state.
        services.AddSingleton<MainWindow>(sp => new MainWindow(
            sp.GetRequiredService<TrackingState>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ICredentialStore>(),
            sp.GetRequiredService<AuthSession>(),
            sp.GetRequiredService<AvatarService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MainWindow>>()));
        // The host starts hosted services in registration order, so SyncEngine starts before the
        // tray only if AddCaldafenCore is called first.
        services.AddHostedService<TrayHostedService>();

        return services;
    }
}
