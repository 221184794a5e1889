using System.IO.Compression;
using MelbeNor.Core.Privacy;

namespace MelbeNor.Tests.Core;

public class PersonalDataDetectorTests
{
    [Fact]
    public void Detect_finds_an_email_and_a_card_but_not_a_short_number()
    {
        var text = "mail anna@example.com card 4111 1111 1111 1111 room 42";
        var kinds = PersonalDataDetector.Detect(text).Select(m => (m.Kind, text.Substring(m.Start, m.Length))).ToList();

        Assert.Contains((PersonalDataKind.Email, "anna@example.com"), kinds);
        Assert.Contains(kinds, k => k.Item1 == PersonalDataKind.Card);
        Assert.DoesNotContain(kinds, k => k.Item2.Contains("42"));
    }

    [Fact]
    public void DetectBoxes_covers_the_words_of_a_match_with_padding()
    {
        PiiWord[] line = [new("Mail:", new PiiRect(0, 0, 40, 10)), new("bo@example.org", new PiiRect(50, 0, 100, 10))];

        var box = Assert.Single(PersonalDataDetector.DetectBoxes([line], padding: 3));

        Assert.Equal(PersonalDataKind.Email, box.Kind);
        Assert.Equal(new PiiRect(47, -3, 106, 16), box.Box);
    }
}

public class OcrTilingAndMappingTests
{
    [Fact]
    public void Plan_covers_a_wide_image_with_overlapping_tiles_that_end_at_its_edge()
    {
        var tiles = OcrTiling.Plan(5000, 1000, 2000, 100);

        Assert.Equal([0, 1900, 3000], tiles.Select(t => t.X));
        Assert.All(tiles, t => Assert.True(t.X + t.W <= 5000 && t.H == 1000));
        Assert.Empty(OcrTiling.Plan(0, 10, 2000, 100));
    }

    [Fact]
    public void ToCanvasUnits_letterboxes_and_clips_to_the_image()
    {
        // 2000×1000 is wider than 16:10, so it is scaled by 2 and centred vertically (offset 62.5).
        var (x1, y1, x2, y2) = PersonalDataBoxMapping.ToCanvasUnits(new PiiRect(-10, 0, 210, 100), 2000, 1000);

        Assert.Equal((0, 62.5, 100, 112.5), (x1, y1, x2, y2));
    }
}

public class SopSharePrivacyTests
{
    private static string MakeSop(string metadata, params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".foxtour");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries.Prepend(("metadata.json", metadata)))
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        return path;
    }

    [Fact]
    public void A_shareable_copy_swaps_redacted_originals_and_drops_unlisted_ones()
    {
        var src = MakeSop("""{"shots":[{"id":"s1"},{"id":"s2"}]}""",
            ("originals/s1.png", "secret"), ("annotated/s1.png", "covered"),
            ("annotation_state/s1.json", """{"items":[{"t":"redact"}]}"""),
            ("originals/s2.png", "plain"), ("originals/old.png", "stale"));
        var dest = src + ".out";

        SopSharePrivacy.WriteShareableCopy(src, dest);

        using var zip = ZipFile.OpenRead(dest);
        string Read(string n) { using var r = new StreamReader(zip.GetEntry(n)!.Open()); return r.ReadToEnd(); }
        Assert.Equal("covered", Read("originals/s1.png"));
        Assert.Equal("plain", Read("originals/s2.png"));
        Assert.Null(zip.GetEntry("originals/old.png"));
        Assert.Null(zip.GetEntry("annotation_state/s1.json"));
    }

    [Fact]
    public void Sharing_is_refused_while_a_check_is_pending_or_a_redacted_shot_has_no_image()
    {
        var pending = MakeSop("""{"shots":[{"id":"s1","personalDataCheckPending":true}]}""");
        Assert.ThrowsAny<Exception>(() => SopSharePrivacy.WriteShareableCopy(pending, pending + ".out"));

        var unsaved = MakeSop("""{"shots":[{"id":"s1"}]}""", ("originals/s1.png", "x"), ("annotation_state/s1.json", "not json"));
        Assert.Throws<SopShareRefusedException>(() => SopSharePrivacy.WriteShareableCopy(unsaved, unsaved + ".out"));
        Assert.False(File.Exists(unsaved + ".out"));
    }
}
