/*
 * Keeps the screenshot library as a folder of .selvafen files and holds no in-memory index: every
 * read scans the folder or opens a file again. The folder location is read from settings on each
 * use. New captures are written under a random id with an empty annotation document, and later
 * annotation saves rewrite the file in place. Whether a capture counts as annotated comes only
 * from the item count in its header. ToRecord builds the UI records from headers for scans,
 * imports and lookups by id.
 */
using Microsoft.Extensions.Logging;
using MelbeNor.Persistence;
using MelbeNor.Annotation;

namespace MelbeNor.Capture;

/// <summary>
/// Each capture is one .selvafen file in the library folder, and its id is the file name without the
/// extension.
/// </summary>
internal sealed class CaptureStore
{
    private readonly ISettingsStore         _settings;
    private readonly ILogger<CaptureStore>  _logger;
    // Read each call so a storage-location change takes effect immediately.
    private string CaptureRoot => StorageRoots.ScreenshotsDir(_settings);
    private readonly SelvafenSerializer       _serializer = new();
    /// <summary>
    /// Serialises SaveAnnotations and Delete on this instance, so a file is not deleted while its
    /// annotations are being rewritten; saving new captures, importing and pruning do not take this
    /// lock.
    /// </summary>
    private readonly object                 _writeLock = new();

    public CaptureStore(ISettingsStore settings, ILogger<CaptureStore> logger)
    {
        _settings = settings;
        _logger   = logger;
    }

    // ── Save ────────────────────────────────────────────────────────────────

    public CaptureRecord SaveRawCapture(System.Windows.Media.Imaging.BitmapSource image, string sourceLabel, string format = "png", string? description = null)
    {
        // Reading the location once keeps the returned path in the folder the file was actually
        // written to, even if the setting changes during the call.
        string captureRoot = CaptureRoot;  // cache once for this call
        // The id is the first 12 of the 32 hex digits of a new GUID, and the file name on disk is
        // built from it.
        string id       = Guid.NewGuid().ToString("N")[..12];
        // Dots separate the time parts because colons are not allowed in Windows file names.
        // FileName is only a display name; the file on disk is id.selvafen.
        string niceTs   = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
        string fileName = $"Screenshot-{niceTs}.{format}";
        string selvafen   = Path.Combine(captureRoot, $"{id}.selvafen");

        var capturedAt = DateTimeOffset.Now;
        var meta = new SelvafenMetaDto(sourceLabel, capturedAt, format,
                                     image.PixelWidth, image.PixelHeight, description);
        // An empty annotation document gives a header item count of zero, so GetRecent lists the
        // new capture until annotations are saved.
        _serializer.Save(selvafen, image, new AnnotationDocument(), meta);

        return new CaptureRecord
        {
            Id          = id,
            FileName    = fileName,
            FilePath    = selvafen,
            SourceLabel = sourceLabel,
            CapturedAt  = capturedAt,
            Format      = format,
            PixelWidth  = image.PixelWidth,
            PixelHeight = image.PixelHeight,
            IsAnnotated = false,
            Description = description
        };
    }

    public void SaveAnnotations(string id, AnnotationDocument doc)
    {
        lock (_writeLock)
        {
            // A missing file means the capture was deleted or never existed, and the save is
            // dropped without a log entry.
            var path = PathForId(id);
            if (path is null) return;
            try { _serializer.SaveAnnotationsInPlace(path, doc); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to save annotations for {Id}", id); }
        }
    }

    public Task SaveAnnotationsAsync(string id, DocumentSnapshot snapshot)
        => Task.Run(() =>
        {
            // Only the snapshot, rebuilt into a fresh document on the thread pool, is written, so
            // the caller's own document is never touched from another thread.
            var tempDoc = new AnnotationDocument();
            tempDoc.LoadFromSnapshot(snapshot);
            SaveAnnotations(id, tempDoc);
        });

    // ── Import an external .selvafen ──────────────────────────────────────────

    /// <summary>
    /// Adopt an externally produced <c>.selvafen</c> into the library.  If the file
    /// does not already live under the current storage root it is copied in; a
    /// file already in the library is adopted by its existing id.
    /// </summary>
    public CaptureRecord? ImportExternalSelvafen(string sourcePath)
    {
        // Any failure is logged and gives null: File.Copy throws if a file already sits at the
        // generated destination, and an unreadable header makes ToRecord return null.
        try
        {
            if (!File.Exists(sourcePath)) return null;
            string libDir = CaptureRoot;
            Directory.CreateDirectory(libDir);

            string src = Path.GetFullPath(sourcePath);
            string id;
            string dest;
            // Only files directly in the library folder are adopted in place, with the paths
            // compared case-insensitively. With the library at L, L\abc.selvafen keeps id abc and
            // is not copied, while a file in a subfolder of L is copied in under a new id.
            if (string.Equals(Path.GetDirectoryName(src),
                              Path.GetFullPath(libDir),
                              StringComparison.OrdinalIgnoreCase))
            {
                id   = Path.GetFileNameWithoutExtension(src);
                dest = src;
            }
            else
            {
                id   = Guid.NewGuid().ToString("N")[..12];
                dest = Path.Combine(libDir, id + ".selvafen");
                File.Copy(src, dest, overwrite: false);
            }
            return ToRecord(id, dest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to import external .selvafen {Path}", sourcePath);
            return null;
        }
    }

    // ── Read ────────────────────────────────────────────────────────────────

    public List<CaptureRecord> GetRecent() =>
        Scan().Where(r => !r.IsAnnotated).ToList();

    /// <summary>
    /// GetRecent and GetSaved each scan the whole folder and read every header, splitting on
    /// whether the header reports any annotation items; both lists are newest first.
    /// </summary>
    public List<CaptureRecord> GetSaved() =>
        Scan().Where(r => r.IsAnnotated).ToList();

    public CaptureRecord? GetById(string id)
    {
        // Null when no file has this id or when its header cannot be read.
        var path = PathForId(id);
        return path is null ? null : ToRecord(id, path);
    }

    public System.Windows.Media.Imaging.BitmapSource? LoadImage(CaptureRecord rec)
    {
        try
        {
            if (!File.Exists(rec.FilePath)) return null;
            var (source, _, _) = _serializer.Load(rec.FilePath);
            return source;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load capture image {Path}", rec.FilePath);
            return null;
        }
    }

    /// <summary>
    /// Returns the capture image with a frozen copy of any stored annotations
    /// rendered onto it.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? LoadRenderedImage(CaptureRecord rec)
    {
        try
        {
            if (!File.Exists(rec.FilePath)) return null;
            var (source, snapshot, _) = _serializer.Load(rec.FilePath);
            if (source is null) return null;

            // Rendering happens only when the record's flag and the stored snapshot both show
            // annotations; otherwise the plain image comes back.
            if (!rec.IsAnnotated || snapshot is null)
                return source; // no annotations — return the plain image

            var doc = new AnnotationDocument();
            doc.LoadFromSnapshot(snapshot);

            byte[]? pngBytes = new AnnotationRenderer().Render(source, doc);
            if (pngBytes is null) return source;

            var ms = new System.IO.MemoryStream(pngBytes);
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed in
                // the finally while the image stays usable, and Freeze lets other threads read it.
                bmp.CacheOption  = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            finally { ms.Dispose(); }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load rendered capture image {Path}", rec.FilePath);
            // The fallback opens the file again and still returns null if the file itself cannot
            // be read.
            return LoadImage(rec); // fall back to the plain, unannotated image
        }
    }

    public void Delete(string id)
    {
        lock (_writeLock)
        {
            var path = PathForId(id);
            if (path is null) return;
            try { File.Delete(path); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete {Path}", path); }
        }
    }

    public void PruneOlderThan(int days)
    {
        // Zero or negative days turns pruning off. With days = 7, every capture recorded more than
        // seven days before now is deleted, whether annotated or not.
        if (days <= 0) return;
        var threshold = DateTimeOffset.Now.AddDays(-days);
        foreach (var rec in Scan().Where(r => r.CapturedAt < threshold))
        {
            try { File.Delete(rec.FilePath); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to prune {Path}", rec.FilePath); }
        }
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private string? PathForId(string id)
    {
        // The id resolves against the current storage location only, so a file left in an earlier
        // location is not found.
        var p = Path.Combine(CaptureRoot, $"{id}.selvafen");
        return File.Exists(p) ? p : null;
    }

    private List<CaptureRecord> Scan()
    {
        string captureRoot = CaptureRoot;  // cache once for this call
        if (!Directory.Exists(captureRoot))
            return new List<CaptureRecord>();

        var records = new List<CaptureRecord>();
        // A file whose header cannot be read is left out instead of failing the whole scan.
        foreach (var path in Directory.EnumerateFiles(captureRoot, "*.selvafen"))
        {
            var id  = Path.GetFileNameWithoutExtension(path);
            var rec = ToRecord(id, path);
            if (rec is not null) records.Add(rec);
        }
        return records.OrderByDescending(r => r.CapturedAt).ToList();
    }

    private CaptureRecord? ToRecord(string id, string path)
    {
        try
        {
            // Without metadata, the capture time falls back to the file's creation time, the
            // format to png and both sizes to 0.
            var (meta, itemCount) = _serializer.LoadHeader(path);
            var created  = meta?.CapturedAt ?? new DateTimeOffset(File.GetCreationTimeUtc(path));
            string fmt   = meta?.Format ?? "png";
            return new CaptureRecord
            {
                Id          = id,
                FileName    = $"Screenshot-{created.LocalDateTime:yyyy-MM-dd HH.mm.ss}.{fmt}",
                FilePath    = path,
                SourceLabel = meta?.SourceLabel ?? string.Empty,
                CapturedAt  = created,
                Format      = fmt,
                PixelWidth  = meta?.PixelWidth ?? 0,
                PixelHeight = meta?.PixelHeight ?? 0,
                IsAnnotated = itemCount > 0,
                Description = meta?.Description
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read capture header {Path}", path);
            return null;
        }
    }
}

/// <summary>
/// Mutable data for one capture as shown in lists; it reflects the file only as it was when the
/// record was built.
/// </summary>
internal sealed class CaptureRecord
{
    public string   Id          { get; set; } = string.Empty;
    public string   FileName    { get; set; } = string.Empty;
    public string   FilePath    { get; set; } = string.Empty;
    public string   SourceLabel { get; set; } = string.Empty;
    public DateTimeOffset CapturedAt { get; set; }
    public string   Format      { get; set; } = "png";
    public int      PixelWidth  { get; set; }
    public int      PixelHeight { get; set; }
    public bool     IsAnnotated { get; set; }
    public string?  Description { get; set; }

    public string TimeLabel
    {
        get
        {
            // Elapsed time picks the label: 90 seconds gives Just now, 5 hours the capture's time
            // of day, 30 hours Yesterday, and 3 days the short weekday name in the current
            // culture. Yesterday means 24 to 48 hours ago, not the previous calendar day, and a
            // capture time in the future counts as Just now.
            var d = DateTimeOffset.Now - CapturedAt;
            return d.TotalMinutes < 2   ? "Just now"
                 : d.TotalHours   < 24  ? CapturedAt.ToString("HH:mm")
                 : d.TotalDays    < 2   ? "Yesterday"
                 : CapturedAt.ToString("ddd");
        }
    }

    /// <summary>
    /// A record built without metadata shows 0×0.
    /// </summary>
    public string DimensionLabel => $"{PixelWidth}×{PixelHeight}";
}
