namespace MelbeNor.Core;

/// <summary>
/// The level is documented as a value from 0 to 100.
/// </summary>
internal interface IActivityMonitor
{
    void Start();
    void Stop();

    /// <summary>Returns activity level 0-100 calculated from mouse/keyboard events.</summary>
    int GetActivityLevel();
}
