using System.Net.NetworkInformation;

namespace MelbeNor.Dcr;

// Machine-level only, on purpose. The sync engine retries every push it cannot confirm, so a
// live probe adds nothing: when the Caldafen host is unreachable the first push fails within a
// second, and the next cycle reconnects the moment the network comes back.

/// <summary>
/// <see cref="NetworkInterface.GetIsNetworkAvailable"/>, plus the OS's own change event so a
/// cable coming back is noticed between the sync ticks.
/// </summary>
internal sealed class SystemNetworkStatus : INetworkStatus, IDisposable
{
    public event Action<bool>? Changed;

    public SystemNetworkStatus()
    {
        NetworkChange.NetworkAvailabilityChanged += OnChanged;
    }

    public bool IsOnline
    {
        get
        {
            // If the query itself fails, this assumes online; a real outage then shows up as a
            // failed push.
            try { return NetworkInterface.GetIsNetworkAvailable(); }
            catch (NetworkInformationException) { return true; }
        }
    }

    private void OnChanged(object? sender, NetworkAvailabilityEventArgs e) => Changed?.Invoke(e.IsAvailable);

    /// <summary>
    /// NetworkChange is static and holds this handler, so without this the instance stays
    /// referenced.
    /// </summary>
    public void Dispose() => NetworkChange.NetworkAvailabilityChanged -= OnChanged;
}
