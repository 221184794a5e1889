using System;

namespace MelbeNor.Core.Auth;

/// <summary>
/// Why the login screen opened, so it explains itself instead of just prompting.
/// </summary>
internal enum AuthReason { Deliberate, Capture, OpenFile, SessionExpired }

/// <summary>
/// Shared state behind the login affordances: logged in or not, the reason from
/// the screen, and a file set aside while the mandatory login runs.
/// </summary>
internal sealed class AuthSession
{
    private readonly Persistence.ISettingsStore _settings;
    private readonly Persistence.ICredentialStore _credentials;
    private readonly TrackingState _tracking;

    public AuthSession(
        Persistence.ISettingsStore settings,
        Persistence.ICredentialStore credentials,
        TrackingState tracking)
    {
        _settings = settings;
        _credentials = credentials;
        _tracking = tracking;
        // Taking a snapshot here means the first Refresh reports only a real change.
        _wasLoggedIn = IsLoggedIn;
        // Verification, log-out and auth failures can clear the API key without
        // going through this class.
        _settings.ConnectionChanged += Refresh;
    }

    /// <summary>
    /// Logged in = API base configured and API key stored.
    /// </summary>
    public bool IsLoggedIn => _settings.IsConfigured && !string.IsNullOrWhiteSpace(_credentials.GetApiKey());

    public string? Message { get; private set; }

    /// <summary>
    /// Path to a file set aside until logging in completes.
    /// </summary>
    public string? PendingFile { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Fires when the login screen has to be shown.
    /// </summary>
    public event Action? LoginRequired;

    /// <summary>Fires once with the remembered file path once logging in completes.</summary>
    public event Action<string>? PendingFileReady;

    public static string MessageFor(AuthReason reason) => reason switch
    {
        AuthReason.Capture => "Log in to take screenshots and recordings with Caldafen Desktop.",
        AuthReason.OpenFile => "Log in to view this file.",
        AuthReason.SessionExpired => "Your session has expired. Please log in again.",
        _ => "Log in to use Caldafen Desktop.",
    };

    private bool _wasLoggedIn;

    public void Refresh()
    {
        var loggedIn = IsLoggedIn;
        // Changed fires only on a transition, so repeated ConnectionChanged events are no-ops.
        if (loggedIn == _wasLoggedIn)
            return;
        _wasLoggedIn = loggedIn;
        if (loggedIn)
            Message = null;
        Changed?.Invoke();
        if (loggedIn && PendingFile is { } waiting)
        {
            // Cleared before the event fires, so the file is delivered once, after Changed.
            PendingFile = null;
            PendingFileReady?.Invoke(waiting);
        }
    }
    public bool EnsureLoggedIn(AuthReason reason, string? pendingFile = null)
    {
        if (IsLoggedIn)
            return true;
        Message = MessageFor(reason);
        // Only one file is remembered. A later call with a file replaces it, and a call without
        // one keeps it.
        if (pendingFile is not null)
            PendingFile = pendingFile;
        LoginRequired?.Invoke();
        return false;
    }

    public void ShowLogin(string message)
    {
        Message = message;
        LoginRequired?.Invoke();
    }

    /// <summary>
    /// False while tracking is still running.
    /// </summary>
    public bool CanLogOut => !_tracking.IsTracking;

    /// <summary>
    /// Clears the stored API key and connected user name.
    /// </summary>
    public bool Logout()
    {
        // Refused while tracking runs, or when already logged out.
        if (!IsLoggedIn || !CanLogOut)
            return false;
        Message = null;
        _credentials.DeleteApiKey();
        _settings.ConnectedUserName = null;
        return true;
    }

    /// <summary>
    /// The API rejected the key. Treat as NOT logged in and show login asking to try again.
    /// </summary>
    public void HandleAuthRejected()
    {
        // Acts only while logged in, so repeated rejections prompt once.
        if (!IsLoggedIn)
            return;
        _credentials.DeleteApiKey();
        _settings.ConnectedUserName = null;
        Message = MessageFor(AuthReason.SessionExpired);
        LoginRequired?.Invoke();
    }

    public static string Initials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        // Words not starting with a letter are ignored. The result is the first letters of the
        // first and last words, e.g. "alpha 2beta gamma" gives "AG" and "9 beta" gives "B".
        var words = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(name.Split(' ', StringSplitOptions.RemoveEmptyEntries), w => char.IsLetter(w[0])));
        return words.Length == 0
            ? string.Empty
            : words.Length == 1
                ? char.ToUpperInvariant(words[0][0]).ToString()
                : $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }
}
