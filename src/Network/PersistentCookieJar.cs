using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

/// <summary>
/// The Odoo session cookies kept on this PC (%LOCALAPPDATA%\MelbeNor\cookies.json, a list of
/// {name, value, domain, path}), for the bus socket that signs in the way the web client does.
/// </summary>
internal sealed class PersistentCookieJar
{
    private readonly ILogger _logger;
    private readonly string _path;

    public PersistentCookieJar(ILogger logger)
    {
        _logger = logger;
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "cookies.json");
    }

    /// <summary>The saved cookies; an empty jar when there are none or the file cannot be read.</summary>
    public CookieContainer Load()
    {
        var jar = new CookieContainer();
        if (!File.Exists(_path)) return jar;
        try
        {
            foreach (var node in JsonNode.Parse(File.ReadAllText(_path)) as JsonArray ?? [])
            {
                if ((string?)node?["name"] is not { } name || (string?)node["domain"] is not { } domain) continue;
                jar.Add(new Cookie(name, (string?)node["value"] ?? "", (string?)node["path"] ?? "/", domain));
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or CookieException or InvalidOperationException)
        {
            _logger.LogInformation("Saved cookies could not be read: {Message}", ex.Message);
        }
        return jar;
    }

    /// <summary>Keeps the jar's cookies in the file, where the next <see cref="Load"/> finds them.</summary>
    public void Save(CookieContainer jar)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, new JsonArray(jar.GetAllCookies().Where(c => !c.Expired).Select(c => (JsonNode)new JsonObject
        {
            ["name"] = c.Name, ["value"] = c.Value, ["domain"] = c.Domain, ["path"] = c.Path,
        }).ToArray()).ToJsonString());
    }
}
