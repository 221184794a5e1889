using System.Globalization;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

/// <summary>Puts a session's recorded sound into its MP4, in place.</summary>
internal static class VideoMuxer
{
    /// <summary>A WAV with no more than its header holds no sound.</summary>
    private const long WavHeaderBytes = 44;

    /// <summary>
    /// Mixes each mic segment, delayed to its start on the timeline, and the system audio into the
    /// video's sound track. Without ffmpeg, or when it fails, the video stays as it was, silent.
    /// </summary>
    internal static void MuxAudio(string videoPath, IReadOnlyList<MicSegment> mic, string? sysWavPath, ILogger logger)
    {
        if (!File.Exists(videoPath)) return;
        var segments = mic.Where(s => HasSound(s.Path)).ToList();
        var sys = sysWavPath is not null && HasSound(sysWavPath) ? sysWavPath : null;
        if (segments.Count == 0 && sys is null) return;

        var muxed = Path.Combine(Path.GetDirectoryName(videoPath) ?? "", Path.GetFileNameWithoutExtension(videoPath) + ".muxing.mp4");
        if (Ffmpeg.Run(Arguments(videoPath, segments, sys, muxed), TimeSpan.FromMinutes(10), logger)
            && File.Exists(muxed) && new FileInfo(muxed).Length > 0)
        {
            File.Move(muxed, videoPath, overwrite: true);
            logger.LogInformation("Audio muxed into {Path}", videoPath);
            return;
        }
        logger.LogWarning("Audio could not be muxed into {Path}; the video stays silent", videoPath);
        try { File.Delete(muxed); } catch { /* nothing was written */ }
    }

    /// <summary>
    /// The video's picture is copied; the sound tracks are mixed without lowering each one and padded
    /// with silence, so the result is exactly as long as the picture.
    /// </summary>
    internal static IReadOnlyList<string> Arguments(string videoPath, IReadOnlyList<MicSegment> mic, string? sysWavPath, string output)
    {
        var args = new List<string> { "-y", "-i", videoPath };
        var graph = new List<string>();
        var labels = "";
        int input = 1;
        foreach (var segment in mic)
        {
            args.AddRange(["-i", segment.Path]);
            var delayMs = (long)Math.Round(Math.Max(0, segment.StartSeconds) * 1000);
            graph.Add($"[{input}:a]adelay={delayMs.ToString(CultureInfo.InvariantCulture)}:all=1[a{input}]");
            labels += $"[a{input}]";
            input++;
        }
        if (sysWavPath is not null)
        {
            args.AddRange(["-i", sysWavPath]);
            labels += $"[{input}:a]";
            input++;
        }
        graph.Add($"{labels}amix=inputs={input - 1}:duration=longest:normalize=0,apad[aout]");
        args.AddRange(["-filter_complex", string.Join(";", graph), "-map", "0:v", "-map", "[aout]",
            "-c:v", "copy", "-c:a", "aac", "-b:a", "160k", "-shortest", output]);
        return args;
    }

    private static bool HasSound(string path) => File.Exists(path) && new FileInfo(path).Length > WavHeaderBytes;
}
