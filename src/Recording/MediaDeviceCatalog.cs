using NAudio.CoreAudioApi;
using Windows.Devices.Enumeration;

namespace MelbeNor.Recording;

/// <summary>
/// The microphones (WASAPI capture endpoints) and cameras (WinRT video capture devices) a recording
/// can use. An empty id stands for the system default device.
/// </summary>
internal static class MediaDeviceCatalog
{
    /// <summary>The active microphones; an empty list when audio is unavailable.</summary>
    internal static IReadOnlyList<MediaDevice> Microphones()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new MediaDevice(d.ID, d.FriendlyName))
                .ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>The cameras Windows exposes; their ids are what MediaCapture opens.</summary>
    internal static async Task<IReadOnlyList<MediaDevice>> CamerasAsync()
    {
        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            return devices.Select(d => new MediaDevice(d.Id, d.Name)).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The microphone with this id; "" (or an id no longer plugged in) gives the default one, and
    /// null means there is no microphone at all.
    /// </summary>
    internal static MMDevice? ResolveMicrophone(string id)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!string.IsNullOrEmpty(id))
            {
                try
                {
                    var device = enumerator.GetDevice(id);
                    if (device.State == DeviceState.Active) return device;
                }
                catch (Exception)
                {
                    // Unplugged or unknown: the default device below.
                }
            }
            return enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
