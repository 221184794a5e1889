/*
 * Registers the running executable as a native-messaging host for the current user by writing a
 * JSON manifest under local app data and setting each browser key's default value to that file's
 * path. InstallIfNeeded first clears one specific stored override, then builds the effective
 * extension ids and their origins. It skips all writes unless forced or NeedsWrite finds the
 * manifest missing, unreadable, or different in executable path or origins. Uninstall removes the
 * manifest and every key. Registry and delete failures are logged as warnings, so one failing key
 * does not stop the rest.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using MelbeNor.Persistence;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// Writes / refreshes the native-messaging manifest so the extension ids advertised to the
/// browser match the ones currently accepted, and points the per-browser registry keys at it.
///
/// Targets the user hive only (Chrome, Edge, and Brave) — no elevation needed, and
/// per-user registration is the right scope for a desktop shell.
/// </summary>
internal sealed class NativeMessagingRegistrar
{
    /// <summary>
    /// The host name is both the manifest file stem and the last segment of every key path, which
    /// keeps file and keys in step.
    /// </summary>
    private const string HostName = "com.caldafen.capture";
    private const string ChromeKeyPath = @"Software\Google\Chrome\NativeMessagingHosts\" + HostName;
    private const string EdgeKeyPath = @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName;
    private const string BraveKeyPath = @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\" + HostName;

    private static readonly string ManifestPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelbeNor",
        HostName + ".json");
    /// <summary>
    /// Install and uninstall both loop over this array, so an entry added here is registered and
    /// removed alike.
    /// </summary>
    private static readonly string[] BrowserKeyPaths =
    {
        ChromeKeyPath,
        EdgeKeyPath,
        BraveKeyPath,
    };

    private readonly ISettingsStore _settings;
    private readonly ILogger<NativeMessagingRegistrar> _logger;

    public NativeMessagingRegistrar(ISettingsStore settings, ILogger<NativeMessagingRegistrar> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    internal void InstallIfNeeded(bool force = false)
    {
        // If both sources are null the manifest records an empty path, and NeedsWrite then
        // compares against that same empty string.
        var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;

        // A stored override equal to this known extension id is cleared.
        if (ExtensionIdentity.OverrideId(_settings) == "kfichdnkkbddjiakkeoogbjglgghmljn")
        {
            // Cleared before EffectiveIds runs, so this install already uses the cleared value.
            _settings.ChromeExtensionId = string.Empty;
            _settings.Save();
        }

        var ids = ExtensionIdentity.EffectiveIds(_settings);
        var allowedOrigins = ExtensionIdentity.AllowedOrigins(ids);

        // Only path and origins are compared; a deleted registry key or a changed description or
        // extension list with an intact manifest is not repaired unless force is true.
        if (!force && !NeedsWrite(allowedOrigins, exePath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
        var payload = JsonSerializer.Serialize(new ManifestJson(
            Name: HostName,
            Description: "Caldafen Desktop - companion app",
            Path: exePath,
            Type: "stdio",
            AllowedOrigins: allowedOrigins,
            AllowedExtensions: ids.ToArray()), ManifestJsonContext.Default.ManifestJson);
        // Unlike the registry steps this write is not caught, so a failure propagates and no keys
        // below are written.
        File.WriteAllText(ManifestPath, payload);

        foreach (var keyPath in BrowserKeyPaths)
        {
            WriteRegistryKey(keyPath);
        }

        _logger.LogInformation(
            "Installed NM manifest at {Path} for {Count} origin(s)",
            ManifestPath,
            allowedOrigins.Length);
    }

    internal void Uninstall()
    {
        // A failed delete is only logged; the registry keys are still removed afterwards.
        try
        {
            if (File.Exists(ManifestPath))
            {
                File.Delete(ManifestPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete NM manifest");
        }

        foreach (var keyPath in BrowserKeyPaths)
        {
            DeleteRegistryKey(keyPath);
        }

        _logger.LogInformation("Removed NM host registration");
    }

    private void WriteRegistryKey(string keyPath)
    {
        try
        {
            // CreateSubKey opens an existing key too, so reruns just overwrite the default value.
            using var key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
            key.SetValue(string.Empty, ManifestPath, RegistryValueKind.String); // default value = manifest file path
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write registry key {Key}", keyPath);
        }
    }

    private void DeleteRegistryKey(string keyPath)
    {
        try
        {
            // With throwOnMissingSubKey false, uninstalling when nothing is registered is not an
            // error.
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete registry key {Key}", keyPath);
        }
    }

    /// <summary>
    /// Any doubt about the current manifest, including a read or parse exception, resolves to
    /// rewriting it.
    /// </summary>
    private bool NeedsWrite(string[] expectedOrigins, string expectedPath)
    {
        if (!File.Exists(ManifestPath))
        {
            return true;
        }

        try
        {
            var raw = File.ReadAllText(ManifestPath);
            var current = JsonSerializer.Deserialize<ManifestJson>(raw, ManifestJsonContext.Default.ManifestJson);
            if (current is null)
            {
                return true;
            }

            // SequenceEqual is order-sensitive: stored origins [a, b] against expected [b, a]
            // count as a change; a null stored array throws and the catch returns true.
            return current.Path != expectedPath
                || !current.AllowedOrigins.SequenceEqual(expectedOrigins);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The JsonPropertyName values are the manifest keys the browser reads; the same record is used
    /// for writing and for NeedsWrite's comparison.
    /// </summary>
    internal sealed record ManifestJson(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("allowed_origins")] string[] AllowedOrigins,
        [property: JsonPropertyName("allowed_extensions")] string[] AllowedExtensions);
}

[JsonSerializable(typeof(NativeMessagingRegistrar.ManifestJson))]
internal partial class ManifestJsonContext : JsonSerializerContext
{
}
