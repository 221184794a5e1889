namespace MelbeNor.Network;

/// <summary>
/// The app link that asks the tray to sign in to a server: caldafen-desktop://connect?server=…
/// </summary>
internal static class ConnectLink
{
    internal const string Prefix = "caldafen-desktop://connect";

    internal static string LinkForServer(string serverUrl) =>
        Prefix + "?server=" + Uri.EscapeDataString(OdooApiClient.NormalizeServerUrl(serverUrl));
}
