using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.Core;
using MelbeNor.Core.Auth;
using MelbeNor.Network;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Main;

/// <summary>
/// The main window's state: which section shows, whether the login screen is up, the signed-in
/// user and the live timer.
/// </summary>
internal sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly AuthSession _auth;
    private readonly AvatarService _avatar;

    /// <summary>One of screenshot, record, sop, drawings, report, settings, about.</summary>
    [ObservableProperty] private string _activeSection = "screenshot";

    /// <summary>True while the login screen is asked for (logged out).</summary>
    [ObservableProperty] private bool _isLoginShown;

    internal MainWindowViewModel(TrackingState tracking, ISettingsStore settings, AuthSession auth, AvatarService avatar)
    {
        Tracking = tracking;
        _settings = settings;
        _auth = auth;
        _avatar = avatar;
        _auth.Changed += () =>
        {
            if (_auth.IsLoggedIn) IsLoginShown = false;
            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(Initials));
        };
        _avatar.Changed += () => OnPropertyChanged(nameof(Avatar));
    }

    public TrackingState Tracking { get; }

    public bool IsLoggedIn => _auth.IsLoggedIn;

    public string UserName => _settings.ConnectedUserName ?? string.Empty;

    public string Initials => AuthSession.Initials(_settings.ConnectedUserName);

    public System.Windows.Media.ImageSource? Avatar => _avatar.Image;

    [RelayCommand]
    public void ShowLogin() => IsLoginShown = true;

    [RelayCommand]
    private void Navigate(string section) => ActiveSection = section;

    [RelayCommand]
    private void Logout() => _auth.Logout();
}
