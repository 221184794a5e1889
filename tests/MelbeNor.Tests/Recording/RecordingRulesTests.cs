using System.Globalization;
using MelbeNor.Recording;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.Tests.Recording;

public class RecordingRulesTests
{
    [Fact]
    public void Trim_reencodes_the_kept_span_into_a_new_file_with_invariant_numbers()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            Assert.Equal(["-y", "-ss", "1.5", "-i", "in.mp4", "-t", "2.25", "-c:v", "libx264", "-preset", "fast", "-pix_fmt", "yuv420p", "-c:a", "aac", "out.mp4"],
                Ffmpeg.TrimArguments("in.mp4", 1.5, 3.75, "out.mp4"));
            Assert.Equal(["-y", "-ss", "0", "-i", "in.gif", "-t", "2", "out.gif"], Ffmpeg.TrimArguments("in.gif", 0, 2, "out.gif"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void A_trimmed_copy_never_overwrites_an_earlier_one()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir["Recording-trimmed.mp4"], "x");
        Assert.Equal(dir["Recording-trimmed (2).mp4"], Ffmpeg.TrimmedPath(dir["Recording.mp4"]));
    }

    [Fact]
    public void Mux_delays_each_mic_segment_to_its_start_and_mixes_in_system_audio()
    {
        var args = VideoMuxer.Arguments("v.mp4", [new MicSegment("mic.0.wav", 0), new MicSegment("mic.1.wav", 2.5)], "sys.wav", "out.mp4").ToList();
        Assert.Equal(["-y", "-i", "v.mp4", "-i", "mic.0.wav", "-i", "mic.1.wav", "-i", "sys.wav"], args.Take(9));
        Assert.Equal("[1:a]adelay=0:all=1[a1];[2:a]adelay=2500:all=1[a2];[a1][a2][3:a]amix=inputs=3:duration=longest:normalize=0,apad[aout]",
            args[args.IndexOf("-filter_complex") + 1]);
        Assert.Equal(["-map", "0:v", "-map", "[aout]", "-c:v", "copy"], args.Skip(args.IndexOf("-map")).Take(6));
        Assert.Equal("out.mp4", args[^1]);
    }

    [Fact]
    public void A_failed_mux_leaves_the_video_as_it_was()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir["v.mp4"], "not a video");
        File.WriteAllBytes(dir["sys.wav"], new byte[100]);
        VideoMuxer.MuxAudio(dir["v.mp4"], [], dir["sys.wav"], NullLogger.Instance);
        Assert.Equal("not a video", File.ReadAllText(dir["v.mp4"]));
        Assert.False(File.Exists(dir["v.muxing.mp4"]));
    }

    [Fact]
    public void An_odd_region_is_padded_to_even_for_yuv420p()
    {
        var args = Ffmpeg.EncodeArguments(101, 75, 30, "out.mp4").ToList();
        Assert.Equal("101x75", args[args.IndexOf("-s") + 1]);
        Assert.Equal("pad=ceil(iw/2)*2:ceil(ih/2)*2", args[args.IndexOf("-vf") + 1]);
    }

    [Fact]
    public void After_a_pause_the_timeline_goes_on_from_the_last_frame_written()
    {
        var timeline = new FrameTimeline(30);
        for (int i = 0; i < 30; i++) timeline.Advance();
        timeline.Pause();
        Thread.Sleep(50); // wall time passes, no frames are written
        timeline.Resume();
        for (int i = 0; i < 15; i++) timeline.Advance();
        Assert.Equal(1.5, timeline.Seconds);
        Assert.Equal(15_000_000, timeline.NextFrameTicks);
    }

    [Fact]
    public void Without_ffmpeg_the_recording_is_the_gif_beside_the_requested_mp4()
    {
        Assert.Equal(Path.Combine("dir", "Recording.gif"), Ffmpeg.WrittenPath(Path.Combine("dir", "Recording.mp4"), encoded: false));
        Assert.Equal("Recording.mp4", Ffmpeg.WrittenPath("Recording.mp4", encoded: true));
    }
}
