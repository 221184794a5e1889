// SettingsKeys.cs — MelbeNor (.NET)
//
// String-konstanterna för alla nycklar som read/write:ar till cloud_get_settings
// / cloud_set_setting. Exakta värden finns i pythonversionen i
// services/settings_service.py — behåll dem EXAKTA eftersom backenden också
// skriver med dessa nycklar (undantag: ''_idx_complete'' är tvådelad och sätts
// server-side vid första toolbox-poll, rör den inte från klienten).

namespace MelbeNor.Persistence;

/// <summary>
/// Each value is the stored key itself, so renaming a constant is harmless but editing a string
/// orphans every setting already saved under the old key. Keys mix styles, such as "adv.ocrAllow"
/// and "general.menuBarIcon" beside snake_case, so keep each exactly as written.
/// </summary>
internal static class SettingsKeys
{
    // General
    public const string UpdateChannel = "update_channel"; // "stable" | "preview" | "none"
    /// <summary>
    /// This is grouped under General but keyed with the capture_ prefix, and moving it between
    /// groups never changes the stored key.
    /// </summary>
    public const string CaptureAutoClipboard = "capture_auto_clipboard";

    // Capture
    public const string CaptureSaveLocation = "capture_save_location";
    public const string CaptureFlashEnabled = "capture_flash_enabled";
    public const string CaptureSoundEnabled = "capture_sound_enabled";
    public const string CaptureShowCursor = "capture_show_cursor";
    public const string CaptureFreezeScreen = "capture_freeze_screen";
    public const string CaptureWindowShadow = "capture_window_shadow";
    public const string CaptureWindowPadding = "capture_window_padding";
    public const string CaptureTransparentBg = "capture_transparent_bg";
    public const string CaptureCrosshairMode = "capture_crosshair_mode";
    /// <summary>
    /// The stored key has an _enabled suffix that the constant name drops, so search by the string
    /// value when tracing where it is read.
    /// </summary>
    public const string CaptureMagnifier = "capture_magnifier_enabled";

    /// <summary>
    /// Synkad med adm + tooltype (2026-06-08): FoxSOP tooltype analyserar
    /// datatype från captured text och ber admin ställa in OCR → bool.
    /// Används som default i ScreenCaptureDialog när capture startas med
    /// analyze=true (Analyze+Measure-knappen). Admin kan override per
    /// capture session via checkbox.
    /// </summary>
    public const string CaptureOcrEnabled = "adv.ocrAllow";

    /// <summary>
    /// ISO 639-1 OCR-språk (2026-06-08). .NET namespace heter
    /// "adv.ocrLang" som origin också använde — behåll detta namespace-
    /// alias för backward-compat med settings som redan finns i production.
    /// </summary>
    public const string CaptureOcrLanguage = "adv.ocrLang";

    /// <summary>
    /// Allmän FoxSOP-setting (2026-06-08): maskera personuppgifter redan i
    /// produktionen. Gäller ALLA toolbox-tools, inte bara FoxSOP-tool —
    /// admin åberopade "allmänt gällande alla verktyg". Backend-namespace:
    /// "sop_hide_personal_data" + "sop_personal_data_min_digits".
    /// </summary>
    public const string SopHidePersonalData = "sop_hide_personal_data";
    public const string SopPersonalDataMinDigits = "sop_personal_data_min_digits";

    // Recording
    public const string RecordingDefaultFormat = "recording_default_format"; // "mp4" | "gif"
    public const string RecordingMicEnabled = "recording_mic_enabled";
    public const string RecordingSystemAudio = "recording_system_audio_enabled"; // backend namespace
    public const string RecordingShowCameraBubble = "recording_show_camera_bubble";
    public const string RecordingCameraDeviceId = "recording_camera_device_id";
    public const string RecordingMicDeviceId = "recording_mic_device_id";
    /// <summary>
    /// The stored key ends in _duration, although the constant name does not.
    /// </summary>
    public const string RecordingCountdown = "recording_countdown_duration";
    public const string RecordingMaxResolution = "recording_max_resolution";
    public const string RecordingFps = "recording_fps";
    /// <summary>
    /// This is kept apart from RecordingFps, so GIF output has its own frame rate and changing one
    /// never alters the other.
    /// </summary>
    public const string RecordingGifFps = "recording_gif_fps";
    public const string RecordingGifQuality = "recording_gif_quality";
    public const string RecordingHighlightClicks = "recording_highlight_clicks";
    public const string RecordingShowKeystrokes = "recording_show_keystrokes";
    public const string RecordingDimScreen = "recording_dim_screen";
    public const string RecordingRetina1x = "recording_retina_1x";
    public const string RecordingRememberArea = "recording_remember_area";
    public const string RecordingShowCursor = "recording_show_cursor";

    // KI
    public const string AiDescriptionsEnabled = "ai_descriptions_enabled";

    // Advanced
    // DIVERGENCE (Python-parity, preserved deliberately): ANTHROPIC_API_KEY
    // stays on the generic settings channel. Do not "fix" by routing through
    // the dedicated cloud_set_/get_anthropic_key channel — Python does not
    // use that path and the UI contract is frozen.
    public const string AnthropicApiKey = "anthropic_api_key";
    /// <summary>
    /// Anti-distraction appearance mode: "system" | "light" | "dark".
    /// Read at Window.Loaded for the boot-time blur, and watched in real
    /// time by <see cref="Utilities.SystemThemeWatcher"/> when in "system"
    /// mode. Default "system".
    /// </summary>
    public const string Appearance = "appearance";
    /// <summary>
    /// Which bottom-tab the main window is on (workflows / settings /
    /// help / workspace / external / support / profile / capture / recording
    /// / ai). Persisted as a plain string (no enum) so unknown values from a
    /// newer build fall back gracefully. Read in
    /// <c>MainWindow.OnLoaded</c>, written from every bottom-tab click.
    /// </summary>
    public const string LastMainSection = "last_main_section";
    // IPC contract: fältet meddelas i cloud_set_settings-bodyn
    // EXAKTA namespacet "general.menuBarIcon" — usage/sop confirmerar samma
    // string mot backend idag; tidiga "menu_bar_icon"-påståendet var FELAKTIGT
    // och avvärjs här (kollisionsvakt live-verifierat 2026-06-08).
    public const string MenuBarIcon = "general.menuBarIcon";

    /// <summary>
    /// Opt-in PII crash reports via Sentry. Default off. The app
    /// never tries to initialise Sentry unless this flips to <c>true</c>
    /// AND a DSN is baked in. Read at startup; the Settings toggle applies
    /// it at once through <c>CrashReporting.SetAllowed</c>.
    /// </summary>
    public const string CrashReportsEnabled = "crash_reports_enabled";

    // Drawings — Bilduppmärkning. Respekteras helt av Drawings-funktionen.
    // Cap default: 1000 MB.
    public const string DrawingsEnabled = "drawings_enabled";
    public const string DrawingsStorageCapMb = "drawings_storage_cap_mb";
    public const string DrawingsLastProjectId = "drawings_last_project_id";

    // Terms/user-agreement.
    // Auto-popup vid login-första, samma mönster som origin (App.loginWindow.bind).
    // Versionstrack: senast accepterade lokalt + senast synkat till server.
    // Server-side track-individual: cloud_set_setting("agreement_accepted", v).
    public const string TermsAcceptedVersion = "terms_accepted_version";
    /// <summary>
    /// Read this against TermsAcceptedVersion: a locally accepted version that differs from this
    /// one has not yet reached the server.
    /// </summary>
    public const string TermsSyncedVersion = "terms_synced_version";
}
