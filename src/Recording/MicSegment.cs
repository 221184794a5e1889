namespace MelbeNor.Recording;

/// <summary>One timestamped mic segment for a session that switches microphones mid-recording.
/// <see cref="StartSeconds"/> is the timeline position where this segment begins.</summary>
internal readonly record struct MicSegment(string Path, double StartSeconds);
