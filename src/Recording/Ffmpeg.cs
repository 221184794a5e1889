using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

/// <summary>
/// The ffmpeg the recorder, the trim editor and the muxer run: ffmpeg.exe beside the app, else the
/// one on PATH, and the command lines each of them passes.
/// </summary>
internal static class Ffmpeg
{
    internal static string Executable
    {
        get
        {
            var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            return File.Exists(beside) ? beside : "ffmpeg";
        }
    }

    /// <summary>
    /// Raw bgr24 frames on stdin to H.264. yuv420p needs an even width and height, so an odd
    /// region is padded by one black row or column.
    /// </summary>
    internal static IReadOnlyList<string> EncodeArguments(int width, int height, int fps, string output) =>
    [
        "-y", "-f", "rawvideo", "-pix_fmt", "bgr24", "-s", $"{width}x{height}", "-r", $"{fps}", "-i", "pipe:0",
        "-vf", "pad=ceil(iw/2)*2:ceil(ih/2)*2",
        "-c:v", "libx264", "-preset", "fast", "-pix_fmt", "yuv420p", output,
    ];

    /// <summary>
    /// The file a video recording ends up in: the requested MP4 when ffmpeg encoded it, else the GIF
    /// the fallback writes beside it.
    /// </summary>
    internal static string WrittenPath(string requested, bool encoded) =>
        encoded ? requested : Path.ChangeExtension(requested, ".gif");

    /// <summary>
    /// Cuts <paramref name="startSeconds"/>..<paramref name="endSeconds"/> into a new file. The span is
    /// re-encoded, so the cut lands on the exact frame rather than the nearest keyframe.
    /// </summary>
    internal static IReadOnlyList<string> TrimArguments(string input, double startSeconds, double endSeconds, string output)
    {
        var args = new List<string> { "-y", "-ss", Seconds(startSeconds), "-i", input, "-t", Seconds(endSeconds - startSeconds) };
        // A GIF is encoded from its own extension; a video keeps the recorder's codec and its sound.
        if (!output.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["-c:v", "libx264", "-preset", "fast", "-pix_fmt", "yuv420p", "-c:a", "aac"]);
        args.Add(output);
        return args;
    }

    /// <summary>"Name-trimmed.mp4" beside the input, numbered when that name is taken.</summary>
    internal static string TrimmedPath(string input)
    {
        var dir = Path.GetDirectoryName(input) ?? "";
        var name = Path.GetFileNameWithoutExtension(input) + "-trimmed";
        var ext = Path.GetExtension(input);
        var path = Path.Combine(dir, name + ext);
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{name} ({n}){ext}");
        return path;
    }

    internal static string Seconds(double seconds) =>
        Math.Max(0, seconds).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Runs ffmpeg with no window and waits; true when it exits with 0 in time.</summary>
    internal static bool Run(IReadOnlyList<string> arguments, TimeSpan timeout, ILogger logger)
    {
        var psi = new ProcessStartInfo { FileName = Executable, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in arguments) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi);
            if (process is null) return false;
            if (!process.WaitForExit(timeout))
            {
                process.Kill(true);
                logger.LogWarning("ffmpeg did not finish within {Timeout}", timeout);
                return false;
            }
            if (process.ExitCode != 0) logger.LogWarning("ffmpeg exited with {Code}", process.ExitCode);
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "ffmpeg could not be started");
            return false;
        }
    }
}
