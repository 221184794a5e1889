namespace MelbeNor.Recording;

/// <summary>
/// The clock of a video recording, counted in frames written. A paused recording writes no
/// frames, so the pause never shows in the timeline: it goes on from the frame before the pause.
/// </summary>
internal sealed class FrameTimeline
{
    private readonly int _fps;
    private volatile bool _paused;
    private volatile int _frames;

    /// <summary>Fps must be positive.</summary>
    internal FrameTimeline(int fps) => _fps = fps;

    internal bool IsPaused => _paused;

    internal int FrameCount => _frames;

    internal void Pause() => _paused = true;

    internal void Resume() => _paused = false;

    /// <summary>Stamp of the next frame in 100 ns ticks: at 30 fps frame 90 is 30,000,000.</summary>
    internal long NextFrameTicks => (long)(_frames * (10_000_000.0 / _fps));

    /// <summary>Counts a frame as written.</summary>
    internal void Advance() => _frames++;

    internal double Seconds => _frames / (double)_fps;
}
