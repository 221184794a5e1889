using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

sealed record ProvisionResult(string ApiKey, string UserName, string Db, string ServerUrl);

/// <summary>
/// Handles the browser-based PKCE login that turns a password login into a durable API
/// key. We generate a random <c>state</c> + PKCE verifier, open the system browser at the
/// server's <c>/melbenor/app_login</c> page, and then — once the browser redirects
/// to <c>caldafen-desktop://auth-callback</c> — exchange the one-time code for an API key,
/// stored in the credential store. <see cref="HandleCallbackAsync"/> is what the WPF app
/// calls when it receives that deep link.
/// </summary>
sealed class CaldafenAuthService
{
    const string PkceStateKey = "auth.pkce.state";
    const string PkceVerifierKey = "auth.pkce.verifier";
    const string PkceOdooUrlKey = "auth.pkce.odooUrl";

    readonly IOdooApiClient _api;
    readonly ICredentialStore _credentials;
    readonly ISettingsStore _settings;
    readonly ILogger<CaldafenAuthService> _logger;
    readonly object _stateLock = new();
    string _pendingState;
    string _pendingVerifier;
    string _pendingOdooUrl;

    public bool IsAuthorizing { get; private set; }
    public string LastError { get; private set; }

    /// <summary>
    /// Raised (on an unspecified thread) when the authorise flow changes — callers that
    /// touch UI must marshal onto the Dispatcher themselves.
    /// </summary>
    public event Action StateChanged;

    public CaldafenAuthService(IOdooApiClient api, ICredentialStore credentials,
                               ISettingsStore settings, ILogger<CaldafenAuthService> logger)
    {
        _api = api;
        _credentials = credentials;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Starts the PKCE login: stores a fresh state/verifier and opens the browser at the
    /// server's <c>/melbenor/app_login</c> page.
    /// </summary>
    public void BeginLogin(string serverUrl)
    {
        var normalizedServerUrl = OdooApiClient.NormalizeServerUrl(serverUrl);
        if (!Uri.TryCreate(normalizedServerUrl, UriKind.Absolute, out _))
        {
            SetState(false, "Enter a valid server URL.");
            return;
        }
        serverUrl = normalizedServerUrl;

        // state — 32 random bytes, base64url, for CSRF protection
        var stateBytes = RandomNumberGenerator.GetBytes(32);
        // PKCE verifier — 32 random bytes, base64url, 43-char verifier
        var verifierBytes = RandomNumberGenerator.GetBytes(32);

        string state, verifier, odooUrl;
        lock (_stateLock)
        {
            _pendingState = state = Base64Url(stateBytes);
            _pendingVerifier = verifier = Base64Url(verifierBytes);
            // The trailing slash is trimmed so the login URL below does not contain a double
            // slash.
            _pendingOdooUrl = odooUrl = serverUrl.TrimEnd('/');
        }

        // State, verifier and URL are persisted and saved before the browser opens, so a callback
        // delivered to a newly started process can still be verified.
        _settings.Set(PkceStateKey, state);
        _settings.Set(PkceVerifierKey, verifier);
        _settings.Set(PkceOdooUrlKey, odooUrl);
        _settings.Save();

        // code_challenge = S256(verifier)
        var codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        var url = $"{odooUrl}/melbenor/app_login"
                + $"?state={state}&code_challenge={codeChallenge}&code_challenge_method=S256"
                + $"&redirect_uri=caldafen-desktop://auth-callback";

        _logger.LogInformation("Opening browser for PKCE login: {Url}", url);
        SetState(true, null);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Cancels an in-progress login and clears the pending PKCE state.</summary>
    public void CancelLogin()
    {
        lock (_stateLock) { ClearPendingLocked(); }
        SetState(false, null);
    }

    /// <summary>
    /// Called when the app receives the <c>caldafen-desktop://auth-callback</c> deep link
    /// (query: <c>code</c>, <c>state</c>, <c>db</c>). Validates state, POSTs the one-time
    /// code to <c>/melbenor/app_exchange</c>, and stores the returned API key.
    /// </summary>
    public async Task HandleCallbackAsync(string callbackUri)
    {
        // Only the part before the query is logged, so the one-time code and state stay out of the
        // log.
        _logger.LogInformation("Handling auth callback: {Uri}", callbackUri?.Split('?')[0]);

        // This throws when callbackUri is null or not an absolute URI, before any pending state is
        // touched.
        var uri = new Uri(callbackUri);
        if (!string.Equals(uri.Host, "auth-callback", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("Ignoring non-auth deep link in auth handler: {Host}", uri.Host);
            return;
        }

        var query = ParseQueryString(uri.Query);
        var returnedState = query.TryGetValue("state", out var s) ? s : string.Empty;
        var code = query.TryGetValue("code", out var c) ? c : string.Empty;
        var db = query.TryGetValue("db", out var d) ? d : string.Empty;

        string verifier, odooUrl;
        lock (_stateLock)
        {
            // The in-memory fields are tried first; the persisted settings cover a callback
            // arriving after a restart, when the fields are null.
            var storedState = _pendingState ?? _settings.GetString(PkceStateKey, null);
            var storedVerifier = _pendingVerifier ?? _settings.GetString(PkceVerifierKey, null);
            var storedOdooUrl = _pendingOdooUrl ?? _settings.GetString(PkceOdooUrlKey, null);

            // An empty stored state is rejected even when the returned state is also empty, so a
            // callback with no login in progress never proceeds.
            if (string.IsNullOrEmpty(storedState) || returnedState != storedState)
            {
                _logger.LogError("State mismatch in auth callback. Expected {Expected}, got {Got}", storedState, returnedState);
                // Pending state is cleared on mismatch too, so the same verifier can never be
                // reused by a later callback.
                ClearPendingLocked();
                SetState(false, "Login could not be verified. Please try again.");
                throw new InvalidOperationException("OAuth state mismatch — possible CSRF, or no login is in progress.");
            }
            verifier = storedVerifier;
            odooUrl = storedOdooUrl;
            // The pending values are cleared before the exchange, so a failed exchange needs a
            // fresh BeginLogin rather than a retried callback.
            ClearPendingLocked();
        }

        ProvisionResult result;
        try
        {
            result = await _api.ExchangeAuthCodeAsync(odooUrl, db, code, verifier).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SetState(false, ex.Message);
            throw;
        }

        // SetState runs before the key is saved, so subscribers see the flow as finished while the
        // credentials are still being written.
        SetState(false, null);
        // The key and then the server URL go last: the change that completes the login finds the
        // database and user name already stored for the session's listeners.
        _settings.Database = result.Db;
        _settings.ConnectedUserName = result.UserName;
        _credentials.SaveApiKey(result.ApiKey);
        _settings.ServerUrl = result.ServerUrl;
        _logger.LogInformation("Auth callback handled successfully for user {User}", result.UserName);
    }

    void SetState(bool authorizing, string error)
    {
        IsAuthorizing = authorizing;
        LastError = error;
        StateChanged?.Invoke();
    }

    void ClearPendingLocked()
    {
        _pendingState = _pendingVerifier = _pendingOdooUrl = null;
        _settings.Set(PkceStateKey, null);
        _settings.Set(PkceVerifierKey, null);
        _settings.Set(PkceOdooUrlKey, null);
        _settings.Save();
    }

    /// <summary>RFC 4648 §5 base64url encoding with no padding.</summary>
    static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Parses a query string into a dictionary. A pair without <c>=</c> maps to an empty
    /// string value.
    /// </summary>
    static Dictionary<string, string> ParseQueryString(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query)) return result;

        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0)
            {
                // A key without a value, such as "db", becomes an empty string, the same as an
                // absent key once read by the caller.
                result[Uri.UnescapeDataString(pair)] = string.Empty;
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..eq]);
            var value = Uri.UnescapeDataString(pair[(eq + 1)..]);
            // A repeated key keeps its last value, and key matching ignores case.
            result[key] = value;
        }
        return result;
    }
}
