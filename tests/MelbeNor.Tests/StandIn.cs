using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using OdooStandIn;

namespace MelbeNor.Tests;

/// <summary>The stand-in Odoo server on a loopback port of the test's choosing, for one test class.</summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    /// <summary>Where the app's per-user files go during these tests.</summary>
    internal TempDir Data { get; } = new();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data.Path);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        _app = StandInServer.Create(["--urls", Url]);
        await _app.StartAsync();
    }

    /// <summary>Takes the server off the network, as when the connection is lost; the files stay.</summary>
    public Task StopAsync() => _app!.StopAsync();

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        Data.Dispose();
    }

    /// <summary>A tour store whose workspaces and .foxtour files lie in this server's data folder.</summary>
    internal TourLocalStore Tours(ISettingsStore settings)
    {
        Environment.SetEnvironmentVariable("CALDAFEN_TOURS_ROOT", Data["tours"]);
        Environment.SetEnvironmentVariable("CALDAFEN_SOPS_ROOT", Data["sops"]);
        Directory.CreateDirectory(Data["sops"]);
        return new TourLocalStore(settings, NullLogger<TourLocalStore>.Instance);
    }

    /// <summary>
    /// Signs in as the app does: the browser opens the sign-in page with an S256 challenge and
    /// comes back with a code, which the client exchanges for a key.
    /// </summary>
    internal async Task<Connection> SignInAsync()
    {
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var code = await BrowserSignInAsync(verifier);
        var settings = new SettingsStore(Data[Guid.NewGuid() + ".json"]);
        var credentials = new MemoryCredentials();
        var api = new OdooApiClient(settings, credentials, NullLogger<OdooApiClient>.Instance);
        var result = await api.ExchangeAuthCodeAsync(Url, "odoo", code, verifier);
        credentials.SaveApiKey(result.ApiKey);
        settings.ServerUrl = result.ServerUrl;
        settings.Database = result.Db;
        return new Connection(settings, credentials, api);
    }

    /// <summary>What the browser does on the sign-in page: answers the code from the redirect back to the app.</summary>
    public async Task<string> BrowserSignInAsync(string verifier)
    {
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var res = await browser.GetAsync($"{Url}/melbenor/app_login?state=s&code_challenge={challenge}&code_challenge_method=S256&redirect_uri=caldafen-desktop://auth-callback");
        return System.Web.HttpUtility.ParseQueryString(res.Headers.Location!.Query)["code"]!;
    }
}

internal sealed record Connection(SettingsStore Settings, MemoryCredentials Credentials, OdooApiClient Api);

/// <summary>Keys in memory: the app's own store seals them with Windows DPAPI.</summary>
internal sealed class MemoryCredentials : ICredentialStore
{
    private string? _apiKey, _aiKey;
    public string? GetApiKey() => _apiKey;
    public void SaveApiKey(string apiKey) => _apiKey = apiKey;
    public void DeleteApiKey() => _apiKey = null;
    public string? GetAnthropicApiKey() => _aiKey;
    public void SetAnthropicApiKey(string? apiKey) => _aiKey = apiKey;
}
