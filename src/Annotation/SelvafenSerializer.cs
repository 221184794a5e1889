/*
 * Packs an annotated image into a ZIP archive and reads it back. The archive holds a PNG base
 * image, JSON annotation data and, optionally, JSON metadata. Save builds the whole archive in a
 * temporary file and then moves it over the target, and SaveAnnotationsInPlace reuses Load to keep
 * the existing image and metadata. Load and LoadHeader look up each entry separately and catch any
 * exception while reading the JSON entries, so a bad entry gives null or zero instead of failing
 * the whole read. Elements become flat DTOs tagged with a type string, and missing fields get
 * defaults when read back.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace MelbeNor.Annotation;

/// <summary>
/// Saves/loads .selvafen files (ZIP with base.png + anno.json).
/// </summary>
public sealed class SelvafenSerializer
{
    /// <summary>
    /// Load, LoadHeader and ReadMeta find entries by these exact names, so changing them stops
    /// existing files from being read.
    /// </summary>
    private const string BaseImageEntry = "base.png";
    private const string AnnoDataEntry = "anno.json";
    private const string MetaDataEntry = "meta.json";

    public void Save(string path, BitmapSource baseImage, AnnotationDocument doc, SelvafenMetaDto? meta = null)
    {
        // Building the archive beside the target means an exception while writing leaves any
        // existing file at path untouched.
        string tmp = path + ".tmp";
        // ZipArchiveMode.Create cannot open a file that already exists, so a .tmp left by an
        // earlier failed save is removed first; File.Delete does nothing when the file is absent.
        File.Delete(tmp);
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // base.png
            var entry = zip.CreateEntry(BaseImageEntry);
            using (var stream = entry.Open())
            {
                // The image is encoded into memory and then copied into the entry stream.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(baseImage));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                // The encoder leaves the position at the end, so it is rewound or CopyTo would
                // copy nothing.
                ms.Position = 0;
                ms.CopyTo(stream);
            }

            // anno.json — AOT-safe via source-gen context
            var annoEntry = zip.CreateEntry(AnnoDataEntry);
            using (var stream = annoEntry.Open())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(JsonSerializer.Serialize(ToDto(doc), SelvafenJsonContext.Default.SelvafenDto));
            }

            // meta.json — optional
            if (meta != null)
            {
                var metaEntry = zip.CreateEntry(MetaDataEntry);
                using (var stream = metaEntry.Open())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(JsonSerializer.Serialize(meta, SelvafenJsonContext.Default.SelvafenMetaDto));
                }
            }
        }
        // The move happens only after the using block has disposed the archive, which finishes
        // writing the ZIP.
        if (File.Exists(path))
            File.Move(tmp, path, overwrite: true);
        else
            File.Move(tmp, path);
    }

    /// <summary>
    /// Re-saves <paramref name="doc"/> over the .selvafen at <paramref name="path"/>,
    /// preserving the existing base image and meta entries.
    /// </summary>
    public void SaveAnnotationsInPlace(string path, AnnotationDocument doc)
    {
        // The loaded snapshot is thrown away and replaced by doc. If meta.json is present but
        // cannot be parsed, ReadMeta gives null and the re-save writes no meta entry.
        var (base_, _, meta) = Load(path);
        if (base_ is null)
            throw new InvalidOperationException(
                $"'{path}' has no base image to preserve.");
        Save(path, base_, doc, meta);
    }

    public (BitmapSource? baseImage, DocumentSnapshot? snapshot, SelvafenMetaDto? meta) Load(string path)
    {
        // The archive stays open until the method returns, so every entry stream below is read
        // before it is disposed.
        using var zip = ZipFile.OpenRead(path);

        BitmapSource? baseImage = null;
        var baseEntry = zip.GetEntry(BaseImageEntry);
        if (baseEntry != null)
        {
            using var stream = baseEntry.Open();
            using var ms = new MemoryStream();
            // The entry is copied into a MemoryStream so the bitmap has a stream that outlives the
            // archive.
            stream.CopyTo(ms);
            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = ms;
            // OnLoad decodes every pixel during EndInit, so the image no longer needs the stream,
            // and Freeze lets it be shared across threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            baseImage = img;
        }

        DocumentSnapshot? snapshot = null;
        var annoEntry = zip.GetEntry(AnnoDataEntry);
        if (annoEntry != null)
        {
            // A failure here leaves snapshot null but still returns the image and the metadata.
            try
            {
                using var stream = annoEntry.Open();
                using var reader = new StreamReader(stream);
                var dto = JsonSerializer.Deserialize(reader.ReadToEnd(), SelvafenJsonContext.Default.SelvafenDto);
                if (dto != null) snapshot = FromDto(dto);
            }
            catch { /* corrupt anno.json — still returns base image */ }
        }

        var meta = ReadMeta(zip);
        return (baseImage, snapshot, meta);
    }

    /// <summary>
    /// Reads only metadata and the annotation count, never decoding the PNG, and gives (meta, 0)
    /// when anno.json is missing or cannot be parsed.
    /// </summary>
    public (SelvafenMetaDto? meta, int itemCount) LoadHeader(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var meta = ReadMeta(zip);
        int itemCount = 0;

        var annoEntry = zip.GetEntry(AnnoDataEntry);
        if (annoEntry != null)
        {
            try
            {
                using var stream = annoEntry.Open();
                using var reader = new StreamReader(stream);
                var dto = JsonSerializer.Deserialize(reader.ReadToEnd(), SelvafenJsonContext.Default.SelvafenDto);
                itemCount = dto?.Items.Count ?? 0;
                // With no items, a crop alone counts as one change.
                if (itemCount == 0)
                {
                    // A crop changes pixels without adding drawable elements.
                    var c = dto?.Crop;
                    // HasRealCrop treats a crop as real when it moves past half a unit from the
                    // top-left or shrinks below the full size. For example, (0, 0, 1000, 625)
                    // gives false and the count stays 0, while (0, 0, 800, 625) gives true because
                    // 800 < 999.5.
                    if (c != null && HasRealCrop(c)) itemCount = 1;
                }
            }
            catch { }
        }

        return (meta, itemCount);
    }

    /// <summary>Whether a crop rect actually changes the image.</summary>
    private static bool HasRealCrop(CropDto c) =>
        c.X > 0.5 || c.Y > 0.5 || c.Width < 999.5 || c.Height < 624.5;

    /// <summary>
    /// Returns null both when meta.json is missing and when it cannot be read or parsed.
    /// </summary>
    private static SelvafenMetaDto? ReadMeta(ZipArchive zip)
    {
        var metaEntry = zip.GetEntry(MetaDataEntry);
        if (metaEntry == null) return null;
        try
        {
            using var stream = metaEntry.Open();
            using var reader = new StreamReader(stream);
            return JsonSerializer.Deserialize(reader.ReadToEnd(), SelvafenJsonContext.Default.SelvafenMetaDto);
        }
        catch { return null; }
    }

    /// <summary>
    /// Gives the same JSON that Save writes into anno.json.
    /// </summary>
    public static string SerializeToJson(AnnotationDocument doc)
    {
        return JsonSerializer.Serialize(ToDto(doc), SelvafenJsonContext.Default.SelvafenDto);
    }

    /// <summary>
    /// Deserializes a document snapshot from a raw JSON string (not wrapped in
    /// a ZIP).
    /// </summary>
    public static DocumentSnapshot? DeserializeFromJson(string json)
    {
        try
        {
            // A null json makes Deserialize throw, and the catch below turns that into a null
            // result, just like malformed JSON.
            var dto = JsonSerializer.Deserialize(json!, SelvafenJsonContext.Default.SelvafenDto);
            if (dto is null)
            {
                return null;
            }
            return FromDto(dto);
        }
        catch
        {
            return null;
        }
    }

    // ── Conversion ─────────────────────────────────────────────────────────

    private static SelvafenDto ToDto(AnnotationDocument doc)
    {
        // The item order is kept, so the snapshot lists elements in the same order.
        var items = doc.Items.Select(ElementToDto).ToList();
        var cr = doc.Crop;
        return new SelvafenDto(items, new CropDto(cr.X, cr.Y, cr.Width, cr.Height), doc.StepCounter);
    }

    private static DocumentSnapshot FromDto(SelvafenDto dto)
    {
        // Types that ElementFromDto does not recognise come back null and are dropped here,
        // including the "unknown" tag written by ElementToDto's fallback.
        var items = dto.Items.Select(ElementFromDto).Where(e => e != null).ToList();
        // A file with no crop loads as CropRect.Full.
        var crop = dto.Crop == null ? CropRect.Full : new CropRect(dto.Crop.X, dto.Crop.Y, dto.Crop.Width, dto.Crop.Height);
        return new DocumentSnapshot(items, crop, dto.StepCounter);
    }

    private static ElementDto ElementToDto(AnnotationElement el)
    {
        // Alpha is not stored, and blur, spotlight and redact ignore this value and store black.
        string col = ColorToHex(el.DrawColor);
        return el switch
        {
            StrokeElement se => new ElementDto("path", col, se.Width, null, null, null, null, false, se.IsHighlighter,
                se.Points.Select(p => new PointDto(p.X, p.Y, p.Pressure)).ToList()),
            ArrowElement ae => new ElementDto("arrow", col, ae.Width, ae.X1, ae.Y1, ae.X2, ae.Y2, ae.Inverted),
            LineElement le => new ElementDto("line", col, le.Width, le.X1, le.Y1, le.X2, le.Y2),
            RectElement re => new ElementDto("rect", col, re.Width, re.X1, re.Y1, re.X2, re.Y2, false, false),
            FilledRectElement fre => new ElementDto("frect", col, 0, fre.X1, fre.Y1, fre.X2, fre.Y2),
            EllipseElement ee => new ElementDto("ellipse", col, ee.Width, ee.X1, ee.Y1, ee.X2, ee.Y2),
            FilledEllipseElement fee => new ElementDto("fellipse", col, 0, fee.X1, fee.Y1, fee.X2, fee.Y2),
            BlurElement be => new ElementDto("blur", "#000000", 0, be.X1, be.Y1, be.X2, be.Y2, false, false),
            SpotlightElement spe => new ElementDto("spotlight", "#000000", 0, spe.X1, spe.Y1, spe.X2, spe.Y2, false, false),
            RedactElement rde => new ElementDto("redact", "#000000", 0, rde.X1, rde.Y1, rde.X2, rde.Y2, false, false) { AutoDetected = rde.AutoDetected },
            CalloutElement cle => new ElementDto("callout", col, cle.Width, cle.X1, cle.Y1, cle.X2, cle.Y2, false, false, null, cle.Text,
                TailX: cle.TailX, TailY: cle.TailY, AnchorSide: cle.AnchorSide, CalloutId: cle.CalloutId),
            FilledCalloutElement fce => new ElementDto("filledCallout", col, fce.Width, fce.X1, fce.Y1, fce.X2, fce.Y2, false, false, null, fce.Text,
                TailX: fce.TailX, TailY: fce.TailY, AnchorSide: fce.AnchorSide, CalloutId: fce.CalloutId),
            TextElement te => new ElementDto("text", col, 0, te.X, te.Y, te.X + te.W, te.Y + te.H, false, false, null, te.Text, FontSize: te.FontSize, AutoHeight: te.AutoHeight),
            StepElement ste => new ElementDto("step", col, 0, ste.X, ste.Y, null, null, false, false, null, null, StepNumber: ste.Number),
            _ => new ElementDto("unknown", col, 0)
        };
    }

    /// <summary>
    /// Each call makes a new element, so ids are not kept across a save and load; the id is the
    /// first 12 of the 32 hex digits of a GUID.
    /// </summary>
    private static AnnotationElement? ElementFromDto(ElementDto dto)
    {
        string id = Guid.NewGuid().ToString("N")[..12];
        // A missing color string gets a fixed default; a present but malformed one becomes
        // OrangeRed in HexToColor.
        var color = HexToColor(dto.Color ?? "#FD571D");
        // Text is stored as corners and turned back into width and height. For example, X1 = 10,
        // Y1 = 5 with X2 and Y2 missing gives W = 200 − 10 = 190 and H = 50 − 5 = 45.
        return dto.Type switch
        {
            "path" => new StrokeElement(id, color, dto.Width ?? 4, dto.IsHighlighter ?? false,
                dto.Points?.Select(p => new StrokePoint(p.X, p.Y, p.P)).ToList().AsReadOnly()
                    ?? new List<StrokePoint>().AsReadOnly()),
            "arrow" => new ArrowElement(id, color, dto.Width ?? 4, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0, dto.Inverted ?? false),
            "line" => new LineElement(id, color, dto.Width ?? 3, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "rect" => new RectElement(id, color, dto.Width ?? 3, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "frect" => new FilledRectElement(id, color, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "ellipse" => new EllipseElement(id, color, dto.Width ?? 3, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "fellipse" => new FilledEllipseElement(id, color, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "blur" => new BlurElement(id, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "spotlight" => new SpotlightElement(id, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0),
            "redact" => new RedactElement(id, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0, dto.AutoDetected ?? false),
            "callout" => new CalloutElement(id, color, dto.Width ?? 3, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0, dto.Text ?? "", dto.TailX, dto.TailY, dto.AnchorSide, dto.CalloutId ?? ""),
            "filledCallout" => new FilledCalloutElement(id, color, dto.Width ?? 3, dto.X1 ?? 0, dto.Y1 ?? 0, dto.X2 ?? 0, dto.Y2 ?? 0, dto.Text ?? "", dto.TailX, dto.TailY, dto.AnchorSide, dto.CalloutId ?? ""),
            "text" => new TextElement(id, color, dto.X1 ?? 0, dto.Y1 ?? 0, (dto.X2 ?? 200) - (dto.X1 ?? 0), (dto.Y2 ?? 50) - (dto.Y1 ?? 0), dto.FontSize ?? 20, dto.Text ?? "", dto.AutoHeight ?? true),
            "step" => new StepElement(id, color, dto.X1 ?? 0, dto.Y1 ?? 0, dto.StepNumber ?? 1),
            _ => null
        };
    }

    /// <summary>
    /// Writes two uppercase hex digits per channel, for example R = 255, G = 87, B = 29 gives
    /// "#FF571D".
    /// </summary>
    private static string ColorToHex(System.Windows.Media.Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static System.Windows.Media.Color HexToColor(string hex)
    {
        try
        {
            // Only the leading '#' characters are removed, so any other prefix or whitespace makes
            // the length or parse check fail.
            hex = hex.TrimStart('#');
            // Any length other than 6, such as "#ABC", skips the parse and falls through to
            // OrangeRed, as does a non-hex digit that makes Convert.ToByte throw.
            if (hex.Length == 6)
                return System.Windows.Media.Color.FromRgb(
                    Convert.ToByte(hex[..2], 16),
                    Convert.ToByte(hex[2..4], 16),
                    Convert.ToByte(hex[4..], 16));
        }
        catch { }
        return System.Windows.Media.Colors.OrangeRed;
    }
}
