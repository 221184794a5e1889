using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelbeNor.Persistence;

/// <summary>
/// The server API key and the legacy AI key, in %LOCALAPPDATA%\MelbeNor\credentials.dat, encrypted
/// with Windows DPAPI for the current user, so the browser's host process (the same user) can read
/// it and nobody else can.
/// </summary>
internal sealed class CredentialStore : ICredentialStore
{
    private const string ApiKeyName = "api_key";
    private const string AnthropicKeyName = "anthropic_api_key";

    private readonly object _gate = new();

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "credentials.dat");

    public string? GetApiKey() => Get(ApiKeyName);

    public void SaveApiKey(string apiKey) => Put(ApiKeyName, apiKey);

    public void DeleteApiKey() => Put(ApiKeyName, null);

    public string? GetAnthropicApiKey() => Get(AnthropicKeyName);

    public void SetAnthropicApiKey(string? apiKey) => Put(AnthropicKeyName, apiKey);

    private string? Get(string name)
    {
        lock (_gate) return Load()[name]?.GetValue<string>();
    }

    private void Put(string name, string? value)
    {
        lock (_gate)
        {
            var values = Load();
            if (value is null) values.Remove(name);
            else values[name] = value;
            var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(values.ToJsonString()), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path + ".tmp", sealedBytes);
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
    }

    private JsonObject Load()
    {
        if (!File.Exists(_path)) return new JsonObject();
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            return JsonNode.Parse(plain) as JsonObject ?? new JsonObject();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Sealed by another user or damaged: no key, and the next save replaces it.
            return new JsonObject();
        }
    }
}
