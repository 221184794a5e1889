namespace MelbeNor.App;

/// <summary>
/// How this process was started, and therefore what it does before anything else
/// exists. Deciding this in <c>App.OnStartup</c> rather than <see cref="Program"/>
/// means a second process can forward its command line to the tray process that
/// holds the single-instance mutex, instead of starting a second tray icon.
/// </summary>
internal enum StartupMode
{
    /// <summary>An ordinary launch, or <c>--service</c>. Builds the tray UI.</summary>
    Tray,

    /// <summary>
    /// Chrome started the native messaging host. Runs headless over stdin/stdout and
    /// must never show UI, since that corrupts the protocol.
    /// </summary>
    NativeMessagingHost,

    /// <summary>
    /// The tray process is already running. Forwards the command line, then exits.
    /// </summary>
    AlreadyRunning,

    /// <summary>
    /// Launched by a <c>caldafen://</c> link. The tray process claims the activation
    /// atomically before UI starts, and the later activation is refused so the
    /// one-shot proof can never be used twice.
    /// </summary>
    ProtocolActivation,

    /// <summary>
    /// A <c>.fxfm</c> annotations file opened in Explorer, or passed by the Mark up
    /// shell command or a taskbar jump list. Lands on the tray process's marker
    /// window so the file joins the open session instead of taking a second one.
    /// </summary>
    FileOpen,
}
