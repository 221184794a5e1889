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

/// <summary>The app that was in front from StartedAt until EndedAt.</summary>
internal sealed record AppEntry(
    string AppName,
    string WindowTitle,
    string? ProcessName,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt);
