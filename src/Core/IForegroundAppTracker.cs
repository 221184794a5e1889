namespace MelbeNor.Core;

/// <summary>
/// AppSwitched reports each foreground change as an AppEntry.
/// </summary>
internal interface IForegroundAppTracker
{
    string CurrentAppName { get; }
    string CurrentWindowTitle { get; }
    void Start();
    void Stop();
    event EventHandler<AppEntry>? AppSwitched;
}
