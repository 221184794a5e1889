using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelbeNor.Persistence;

/// <summary>
/// The user's settings: one flat JSON object per user, %LOCALAPPDATA%\MelbeNor\settings.json,
/// written whole through a temporary file on every change. The browser's host process reads the
/// same file, so a read first picks up a file that another process has rewritten, and a change
/// is made to the file as it stands.
/// </summary>
internal sealed class SettingsStore : ISettingsStore
{
    private const string ServerUrlKey = "server_url";
    private const string DatabaseKey = "database";
    private const string ConnectedUserNameKey = "connected_user_name";

    private readonly object _gate = new();
    private readonly string _path;
    private Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private DateTime _loadedStamp;

    public SettingsStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "settings.json"))
    {
    }

    internal SettingsStore(string path)
    {
        _path = path;
        Reload();
    }

    public event Action? ConnectionChanged;

    public event Action<string>? SettingChanged;

    public string ServerUrl
    {
        get => GetString(ServerUrlKey) ?? "";
        set => SetConnection(ServerUrlKey, value);
    }

    public string Database
    {
        get => GetString(DatabaseKey) ?? "";
        set => SetConnection(DatabaseKey, value);
    }

    public string? ConnectedUserName
    {
        get => GetString(ConnectedUserNameKey);
        set => SetConnection(ConnectedUserNameKey, value);
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl);

    public string? ChromeExtensionId
    {
        get => GetString("chrome_extension_id");
        set => Set("chrome_extension_id", value);
    }

    public int ScreenshotIntervalSeconds
    {
        get => GetInt("screenshot_interval_seconds", 600);
        set => Set("screenshot_interval_seconds", value);
    }

    public int ActivitySyncIntervalSeconds
    {
        get => GetInt("activity_sync_interval_seconds", 60);
        set => Set("activity_sync_interval_seconds", value);
    }

    public int IdleThresholdSeconds
    {
        get => GetInt("idle_threshold_seconds", 300);
        set => Set("idle_threshold_seconds", value);
    }

    public int ScreenshotQuality
    {
        get => GetInt("screenshot_quality", 70);
        set => Set("screenshot_quality", value);
    }

    public bool ScreenshotsEnabled
    {
        get => GetBool("screenshots_enabled", true);
        set => Set("screenshots_enabled", value);
    }

    public bool ActivityTrackingEnabled
    {
        get => GetBool("activity_tracking_enabled", true);
        set => Set("activity_tracking_enabled", value);
    }

    public bool LaunchAtStartup
    {
        get => GetBool("launch_at_startup");
        set => Set("launch_at_startup", value);
    }

    public void Save()
    {
        lock (_gate) Write();
    }

    public void Reload()
    {
        lock (_gate)
        {
            _values = new Dictionary<string, string>(StringComparer.Ordinal);
            _loadedStamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : default;
            if (_loadedStamp == default) return;
            try
            {
                if (JsonNode.Parse(File.ReadAllText(_path)) is JsonObject obj)
                    foreach (var (key, value) in obj)
                        if (value is JsonValue v && v.TryGetValue<string>(out var s))
                            _values[key] = s;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // A file that cannot be read leaves the defaults; the next change rewrites it.
            }
        }
    }

    public string? GetString(string key, string? defaultValue = null)
    {
        lock (_gate)
        {
            if (File.Exists(_path) && File.GetLastWriteTimeUtc(_path) != _loadedStamp) Reload();
            return _values.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }

    public bool GetBool(string key, bool defaultValue = false) =>
        bool.TryParse(GetString(key), out var value) ? value : defaultValue;

    public int GetInt(string key, int defaultValue = 0) =>
        int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public double GetDouble(string key, double defaultValue = 0.0) =>
        double.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            Reload();
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            Write();
        }
        SettingChanged?.Invoke(key);
    }

    public void Set(string key, bool value) => Set(key, value ? "true" : "false");

    public void Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    public void Set(string key, double value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

    private void SetConnection(string key, string? value)
    {
        Set(key, value);
        ConnectionChanged?.Invoke();
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var obj = new JsonObject();
        foreach (var (key, value) in _values.OrderBy(p => p.Key, StringComparer.Ordinal))
            obj[key] = value;
        File.WriteAllText(_path + ".tmp", obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(_path + ".tmp", _path, overwrite: true);
        _loadedStamp = File.GetLastWriteTimeUtc(_path);
    }
}
