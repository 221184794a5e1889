namespace MelbeNor.Network;

/// <summary>
/// The app link that asks the tray to sign in to a server: caldafen-desktop://connect?server=…
/// </summary>
internal static class ConnectLink
{
    internal const string Prefix = "caldafen-desktop://connect";

    internal static string LinkForServer(string serverUrl) =>
        Prefix + "?server=" + Uri.EscapeDataString(OdooApiClient.NormalizeServerUrl(serverUrl));

    /// <summary>The server a connect link names, or null when it names none.</summary>
    internal static string? ServerFrom(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || !string.Equals(uri.Host, "connect", StringComparison.OrdinalIgnoreCase))
            return null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            if (pair.StartsWith("server=", StringComparison.Ordinal) && Uri.UnescapeDataString(pair[7..]) is { Length: > 0 } server)
                return server;
        return null;
    }
}
