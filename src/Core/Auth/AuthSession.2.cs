using MelbeNor.Persistence;

namespace MelbeNor.Core.Auth;

/// <summary>
/// Single source of truth for whether the app is logged in to its web-app account.
/// Login = the connection is configured and an API key is stored.
/// <see cref="Changed"/> fires whenever that flips.
/// </summary>
internal sealed class AuthSession
{
    private readonly ISettingsStore _settings;
    private readonly ICredentialStore _credentials;
    private readonly TrackingState _tracking;
    private bool _wasLoggedIn;

    public AuthSession(ISettingsStore settings, ICredentialStore credentials, TrackingState tracking)
    {
        _settings = settings;
        _credentials = credentials;
        _tracking = tracking;
        // Seeded from the current state so the first Refresh only fires Changed on a real flip.
        _wasLoggedIn = IsLoggedIn;
        _settings.ConnectionChanged += Refresh;
    }

    public bool IsLoggedIn =>
        _settings.IsConfigured && !string.IsNullOrWhiteSpace(_credentials.GetApiKey());

    /// <summary>The message the login window shows (e.g. "your session has expired").</summary>
    public string? Message { get; private set; }

    /// <summary>Path of a file opened before login, handed on once signed in.</summary>
    public string? PendingFile { get; private set; }

    /// <summary>Fires when login state flips logged-out ⇄ logged-in.</summary>
    public event Action? Changed;

    /// <summary>Fires when a gated action needs the user to log in.</summary>
    public event Action? LoginRequired;

    /// <summary>Fires once after login completes, with the file that was pending (if any).</summary>
    public event Action<string>? PendingFileReady;

    public static string MessageFor(AuthReason reason) => reason switch
    {
        AuthReason.Capture      => "Log in to take screenshots and recordings with Caldafen Desktop.",
        AuthReason.OpenFile     => "Log in to view this file.",
        AuthReason.SessionExpired => "Your session has expired. Please log in again.",
        _                       => "Log in to use Caldafen Desktop.",
    };

    public void Refresh()
    {
        var loggedIn = IsLoggedIn;
        // No-op when state has not flipped, so repeated ConnectionChanged events do not re-raise
        // Changed.
        if (loggedIn == _wasLoggedIn) return;
        _wasLoggedIn = loggedIn;

        if (loggedIn)
            Message = null;

        // Changed is raised before PendingFileReady so listeners see the logged-in state before
        // the file is handed on.
        Changed?.Invoke();

        if (loggedIn && PendingFile is { } pending)
        {
            // Cleared before raising so a handler re-entering Refresh cannot deliver the same file
            // twice.
            PendingFile = null;
            PendingFileReady?.Invoke(pending);
        }
    }

    /// <summary>
    /// Gate guard for an action that needs login. Returns true if already logged in; otherwise
    /// raises <see cref="LoginRequired"/> and returns false.
    /// </summary>
    public bool EnsureLoggedIn(AuthReason reason, string? pendingFile = null)
    {
        if (IsLoggedIn) return true;
        Message = MessageFor(reason);
        // A null pendingFile leaves any earlier pending file in place.
        if (pendingFile is not null)
            PendingFile = pendingFile;
        LoginRequired?.Invoke();
        return false;
    }

    /// <summary>True when logging out is allowed — never while a recording is running.</summary>
    public bool CanLogOut => !_tracking.IsTracking;

    /// <summary>
    /// Deliberately signs the user out: clears the API key + connected name. Blocked while recording.
    /// </summary>
    public bool Logout()
    {
        if (!IsLoggedIn || !CanLogOut) return false;
        Message = null;
        _credentials.DeleteApiKey();
        // Both key and account name are cleared; IsLoggedIn turns false as soon as the key is
        // gone.
        _settings.ConnectedUserName = null;
        return true;
    }

    /// <summary>
    /// Called when the server rejects an authenticated request (401): drop the stored key and account name,
    /// so the app returns to the logged-out state rather than silently failing.
    /// </summary>
    public void HandleAuthRejected()
    {
        // Repeated 401s after the first do nothing, so LoginRequired is raised once.
        if (!IsLoggedIn) return;
        _credentials.DeleteApiKey();
        _settings.ConnectedUserName = null;
        Message = MessageFor(AuthReason.SessionExpired);
        LoginRequired?.Invoke();
    }

    /// <summary>First + last initial from a full name, e.g. "Jane Q Public" → "JP".</summary>
    public static string Initials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Where(w => char.IsLetter(w[0]))
                        .ToArray();
        return words.Length switch
        {
            0 => string.Empty,
            1 => char.ToUpperInvariant(words[0][0]).ToString(),
            _ => $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}"
        };
    }
}
