using CommunityToolkit.Mvvm.ComponentModel;
using MelbeNor.Core;
using MelbeNor.Core.Auth;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Tray;

/// <summary>The tray flyout's header: who is signed in and whether the timer runs.</summary>
internal sealed class MenuBarViewModel : ObservableObject
{
    private readonly TrackingState _tracking;
    private readonly ISettingsStore _settings;
    private readonly AuthSession _auth;

    public MenuBarViewModel(TrackingState tracking, ISettingsStore settings, AuthSession auth)
    {
        _tracking = tracking;
        _settings = settings;
        _auth = auth;
    }

    public string Account => _auth.IsLoggedIn
        ? _settings.ConnectedUserName ?? "Logged in"
        : "Not logged in";

    public string Status => _tracking.IsTracking
        ? $"Tracking · {_tracking.ElapsedFormatted}"
        : "Timer stopped";

    /// <summary>Re-reads the header; the flyout calls it each time it opens.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Account));
        OnPropertyChanged(nameof(Status));
    }
}
