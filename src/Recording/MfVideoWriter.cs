/*
 * Streams captured frames into an ffmpeg process's standard input to encode a video. When ffmpeg
 * cannot be started, or a write to it fails, it saves each frame as a raw file instead and builds
 * an animated GIF from those files on close. Open picks the route by setting _usingFfmpeg,
 * WriteFrame checks that flag for every frame and may clear it, and Close reads it once to either
 * end the pipe or run FinalizeFallback. Frames arrive as top-down 24-bit rows padded to 4-byte
 * strides.
 */
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

/// <summary>
/// ffmpeg を使用して raw frames を MP4 にエンコードする。
/// ffmpeg がない場合は GIF fallback。
/// </summary>
internal sealed class MfVideoWriter : IDisposable
{
    private readonly VideoRecorderOptions _opts;
    private readonly string _framesDir;
    private readonly ILogger _logger;
    private Process? _ffmpegProcess;
    private Stream? _ffmpegStdin;
    /// <summary>
    /// Set only by Open after ffmpeg starts, and cleared by WriteFrame when a pipe write throws.
    /// </summary>
    private bool _usingFfmpeg;
    /// <summary>
    /// Lets the Close call from Dispose do nothing after an explicit Close.
    /// </summary>
    private bool _closed;

    internal MfVideoWriter(VideoRecorderOptions opts, string framesDir, ILogger logger)
    {
        _opts = opts;
        _framesDir = framesDir;
        _logger = logger;
    }

    internal void Open()
    {
        int w = (int)_opts.Region.Width;
        int h = (int)_opts.Region.Height;

        // A zero-size region leaves _usingFfmpeg false, so Close goes to FinalizeFallback, which
        // returns early for the same check.
        if (w <= 0 || h <= 0)
        {
            // 有効なキャプチャ領域がない — writer をスキップ
            return;
        }

        // ffmpeg を起動して stdin にパイプ (ffmpeg.exe beside the app, else the one on PATH)
        string ffmpeg = Ffmpeg.Executable;

        try
        {
            // Kept inside the try, so a failure to create the folder also selects the GIF
            // fallback.
            Directory.CreateDirectory(Path.GetDirectoryName(_opts.OutputPath)!);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                CreateNoWindow = true
            };
            foreach (var arg in Ffmpeg.EncodeArguments(w, h, _opts.Fps, _opts.OutputPath))
                psi.ArgumentList.Add(arg);

            // Process.Start can return null, which leaves _usingFfmpeg false and selects the
            // fallback without a log entry.
            _ffmpegProcess = Process.Start(psi);
            if (_ffmpegProcess is not null)
            {
                _ffmpegStdin = _ffmpegProcess.StandardInput.BaseStream;
                _usingFfmpeg = true;
                _logger.LogInformation("ffmpeg pipe opened for {Path}", _opts.OutputPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ffmpeg unavailable — falling back to GIF");
            _usingFfmpeg = false;
        }
    }

    /// <summary>The MP4 when ffmpeg took the frames, else the GIF that <see cref="FinalizeFallback"/> writes.</summary>
    internal string WrittenPath => Ffmpeg.WrittenPath(_opts.OutputPath, _usingFfmpeg);

    internal void WriteFrame(byte[] pixelData, int frameIndex, long timestampHns = 0)
    {
        if (_usingFfmpeg && _ffmpegStdin is not null)
        {
            try
            {
                // CaptureFrame が返すフレームは, GDI の stride アライメント
                // ((w*3+3)/4)*4 を保ったまま topDown で詰まっている。region 幅が
                // 4 の倍数でない場合, 行当たり パディングバイトが末尾に入るため
                // rawvideo (stride = w*3) に渡す前に行ごとにパディングを除去して渡す。
                int frameW = (int)_opts.Region.Width;
                int frameH = (int)_opts.Region.Height;
                // Rounds w*3 up to a multiple of 4: for a width of 101, w*3 is 303 and the source
                // stride is 304, so each row carries one padding byte.
                int srcStride = (frameW * 3 + 3) & ~3;
                int dstStride = frameW * 3;
                if (srcStride == dstStride)
                {
                    _ffmpegStdin.Write(pixelData, 0, pixelData.Length);
                }
                else
                {
                    // Sends dstStride bytes from the start of each source row, dropping that row's
                    // trailing padding.
                    for (int row = 0; row < frameH; row++)
                        _ffmpegStdin.Write(pixelData, row * srcStride, dstStride);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ffmpeg write error at frame {I} — falling back to GIF", frameIndex);
                // The block below then stores this frame and every later one as raw files, so the
                // GIF built at Close holds only frames from the failure on.
                _usingFfmpeg = false;
                try { _ffmpegStdin.Close(); } catch { /* pipe already broken */ }
                _ffmpegStdin = null;
            }
        }
        if (!_usingFfmpeg)
        {
            // GIF fallback — フレームファイルを書き出し後に Close で GIF を構築
            try
            {
                // Frame 7 becomes frame_000007.raw; the six-digit padding lets FinalizeFallback
                // restore capture order by sorting file names.
                File.WriteAllBytes(Path.Combine(_framesDir, $"frame_{frameIndex:D6}.raw"), pixelData);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Frame write error at index {I}", frameIndex);
            }
        }
    }

    internal void Close()
    {
        if (_closed) return;
        _closed = true;

        if (_usingFfmpeg && _ffmpegStdin is not null)
        {
            try
            {
                // Closing stdin gives ffmpeg end of input so it can finish the file; the wait is
                // capped at 30 s before the method returns.
                _ffmpegStdin.Close();
                _ffmpegProcess?.WaitForExit(30000);
                _logger.LogInformation("ffmpeg finished encoding {Path}", _opts.OutputPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ffmpeg close error");
            }
        }
        else
        {
            // GIF fallback: raw frames から GIF を構築
            try { FinalizeFallback(); }
            catch (Exception ex) { _logger.LogWarning(ex, "GIF fallback close error"); }
        }
    }

    /// <summary>
    /// ffmpeg 不在時の最終フォールバック。<see cref="WriteFrame"/> で raw フレームを
    /// 一時ディレクトリに蓄積した後, ディレクトリを走査して WPF GifBitmapEncoder にパイプして
    /// .gif を生成する。
    /// </summary>
    private void FinalizeFallback()
    {
        int w = (int)_opts.Region.Width;
        int h = (int)_opts.Region.Height;
        if (w <= 0 || h <= 0) return;

        using var output = new System.IO.FileStream(WrittenPath, FileMode.Create);
        var encoder = new System.Windows.Media.Imaging.GifBitmapEncoder();
        foreach (var f in Directory.GetFiles(_framesDir, "frame_*.raw").OrderBy(f => f))
        {
            try
            {
                var data = File.ReadAllBytes(f);
                // Uses the same padded stride the frames were captured with, so each row is read
                // from its true offset.
                int stride = ((w * 3) + 3) & ~3;  // BGR24 with 4-byte alignment
                var src = System.Windows.Media.Imaging.BitmapSource.Create(
                    w, h, 96d, 96d, System.Windows.Media.PixelFormats.Bgr24, null, data, stride);
                src.Freeze();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            }
            catch { /* skip bad frame */ }
        }
        // Frame delay is derived from the configured Fps; when no frame decodes, the file created
        // above is left empty.
        if (encoder.Frames.Count > 0) output.Write(GifRecorder.SaveWithFrameDelay(encoder, _opts.Fps));
    }

    /// <summary>
    /// Close runs first so ffmpeg has exited or timed out before the Process object is released.
    /// </summary>
    public void Dispose()
    {
        Close();
        _ffmpegProcess?.Dispose();
    }
}
