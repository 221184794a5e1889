namespace MelbeNor.Utilities;

/// <summary>
/// Which Velopack release channel to track. Serialised as lowercase to match
/// VelopackLocator.DefaultChannel identifiers.
/// </summary>
internal enum UpdateChannel
{
    /// <summary>
    /// The lowercase member name is the channel string, so Stable becomes "stable".
    /// </summary>
    Stable,
    Preview,
}
