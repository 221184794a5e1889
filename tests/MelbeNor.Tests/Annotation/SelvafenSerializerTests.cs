using System.Windows.Media;
using MelbeNor.Annotation;

namespace MelbeNor.Tests.Annotation;

public class SelvafenSerializerTests
{
    private static AnnotationDocument RoundTrip(AnnotationDocument doc)
    {
        var back = new AnnotationDocument();
        back.LoadFromSnapshot(SelvafenSerializer.DeserializeFromJson(SelvafenSerializer.SerializeToJson(doc))!);
        return back;
    }

    [Fact]
    public void An_automatic_covering_comes_back_automatic_and_a_recheck_replaces_it()
    {
        var doc = new AnnotationDocument();
        doc.Add(new RedactElement("a", 10, 10, 50, 20, AutoDetected: true));
        doc.Add(new RedactElement("m", 60, 10, 90, 20));

        var back = RoundTrip(doc);
        Assert.Equal(1, back.AutoRedactionCount);

        back.ReplaceAutoRedactions([new RedactElement("b", 10, 30, 50, 40, AutoDetected: true)]);
        Assert.Equal(2, back.Items.Count);
        Assert.Contains(back.Items, e => e is RedactElement { AutoDetected: false, X1: 60 });
    }

    [Fact]
    public void A_stroke_with_no_points_does_not_fail_the_save()
    {
        var doc = new AnnotationDocument();
        doc.Add(new StrokeElement("s", Colors.Black, 4, false, []));

        var back = RoundTrip(doc);

        Assert.Empty(Assert.IsType<StrokeElement>(Assert.Single(back.Items)).Points);
    }
}
