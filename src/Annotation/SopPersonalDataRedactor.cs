using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using MelbeNor.Annotation;
using MelbeNor.Capture;
using MelbeNor.Core.Privacy;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Annotation;

/// <summary>
/// Hides bank, identity and contact details in a SOP screenshot before it
/// leaves the computer, reusing the normal covering tool so it looks and
/// behaves like a covering drawn by hand.
/// </summary>
internal sealed class SopPersonalDataRedactor
{
    /// <summary>
    /// How far past a detected item the covering reaches, in screenshot pixels,
    /// so the whole item is hidden.
    /// </summary>
    public const double PaddingPx = 3.0;

    /// <summary>Wording shown on a screenshot the check could not run on.</summary>
    public const string NotCheckedWarning =
        "Not checked for personal data: Windows has no text-recognition language " +
        "installed, so nothing in these screenshots was covered. Look over each " +
        "screenshot before you share it.";

    /// <summary>
    /// Recognizes text, one list of words per line. Taking the recognition step as
    /// a seam keeps the redaction code above it free of Windows' OCR object while
    /// still exercising the real <see cref="PersonalDataDetector"/>.
    /// </summary>
    internal delegate Task<IReadOnlyList<IReadOnlyList<PiiWord>>?> RecognizeLines(
        BitmapSource image, string language, CancellationToken ct);

    /// <summary>
    /// The availability check is a function of the language, so it is asked again with the current
    /// setting each time.
    /// </summary>
    private readonly Func<string, bool> _textRecognitionAvailable;
    private readonly RecognizeLines _recognize;
    private readonly ISettingsStore _settings;
    private readonly ILogger _logger;

    /// <summary>
    /// Binds the check to the Windows OCR engine. The internal constructor takes both steps as
    /// plain delegates.
    /// </summary>
    public SopPersonalDataRedactor(
        OcrEngine ocr,
        ISettingsStore settings,
        ILogger<SopPersonalDataRedactor> logger)
        : this(OcrEngine.IsAvailable, (image, lang, ct) => ocr.RecognizeLinesAsync(image, lang, ct),
               settings, logger)
    {
    }

    /// <summary>
    /// Takes the availability check and the recognition step directly, so they can run without
    /// Windows' OCR object.
    /// </summary>
    internal SopPersonalDataRedactor(
        Func<string, bool> textRecognitionAvailable,
        RecognizeLines recognize,
        ISettingsStore settings,
        ILogger logger)
    {
        _textRecognitionAvailable = textRecognitionAvailable;
        _recognize = recognize;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Whether the check should run: switched on in Settings.
    /// </summary>
    public bool IsActive => _settings.SopPersonalDataCheckActive();

    /// <summary>
    /// Whether this PC has a text-recognition language installed. Without one the
    /// check cannot run, so a SOP would otherwise leave with no covering at all and
    /// nothing to say why.
    /// </summary>
    public bool TextRecognitionAvailable => _textRecognitionAvailable(_settings.CaptureOcrLanguage());

    /// <summary>
    /// Finds personal data in the screenshot and replaces the document's automatic
    /// coverings with a covering per item, leaving anything the operator drew by
    /// hand untouched.
    /// </summary>
    /// <returns>How many items were covered, or null when the check did not run.</returns>
    /// <exception cref="InvalidOperationException">
    /// Recognition failed. The caller decides what that means for its own file, so
    /// this never lets a screenshot go unchecked in silence.
    /// </exception>
    public async Task<int?> ApplyAsync(
        BitmapSource image,
        AnnotationDocument doc,
        CancellationToken ct = default)
    {
        // Personal-data check is switched off or cannot run. Leave the document
        // exactly as it was.
        if (!IsActive || !TextRecognitionAvailable) return null;

        // The language is read again rather than carried over from TextRecognitionAvailable. A
        // null result is thrown, so a failed recognition is never counted as "nothing found".
        var lines = await _recognize(image, _settings.CaptureOcrLanguage(), ct)
                    ?? throw new InvalidOperationException("Text recognition failed.");

        // The minimum digit count comes from Settings. PaddingPx grows each box by 3 screenshot
        // pixels per side.
        var boxes = PersonalDataDetector.DetectBoxes(lines, _settings.SopPersonalDataMinDigits(), PaddingPx);
        // The pixel size is needed to move boxes from screenshot pixels into canvas units.
        var elements = BuildElements(boxes, image.PixelWidth, image.PixelHeight);

        // Replacing rather than adding means a second run on the same document does not stack
        // coverings.
        doc.ReplaceAutoRedactions(elements);
        _logger.LogInformation("SOP screenshot checked for personal data: {Count} item(s) hidden", elements.Count);
        return elements.Count;
    }

    // --------------------------------------------------------------------
    // Retrying screenshots that could not be checked the first time round
    // --------------------------------------------------------------------

    // One lock per tour, so two passes over the same tour cannot race over the
    // same files.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TourLocks =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Runs the check on every screenshot of the tour that still needs it and saves
    /// the metadata when anything changed.
    /// </summary>
    /// <returns>The metadata, or null when the tour's metadata could not be loaded.</returns>
    public async Task<TourLocalMetadata?> EnsureCheckedAsync(
        ITourLocalStore store, string tourId, CancellationToken ct = default)
    {
        // If two callers race, GetOrAdd may build two semaphores, but only one is stored and both
        // callers get that one.
        var gate = TourLocks.GetOrAdd(tourId, _ => new SemaphoreSlim(1, 1));
        // A cancelled wait throws before the try, so Release never runs for a lock that was not
        // taken.
        await gate.WaitAsync(ct);
        try
        {
            var meta = await store.LoadMetadataAsync(tourId);
            if (meta is null) return null;

            // The metadata is saved only when a shot changed, so a pass with nothing waiting
            // writes nothing.
            if (await CheckWaitingShotsAsync(store, meta, ct))
                await store.UpdateMetadataAsync(meta.Id, meta);
            return meta;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Whether this tour has screenshots left to check. Section dividers are never
    /// checked, so they do not count.
    /// </summary>
    internal bool HasWaitingShots(TourLocalMetadata meta) =>
        meta.Shots.Any(s => s.KindRaw != "section" &&
                            (s.PersonalDataCheckPending ||
                             (s.PersonalDataNotChecked && IsActive && TextRecognitionAvailable)));

    /// <remarks>
    /// A shot is checked when it is marked pending, or when it was recorded as not
    /// checked and text recognition is now available. A failure keeps the pending
    /// mark so the next pass retries it. Without a text-recognition language the
    /// shot is recorded as not checked, which carries the on-screen warning.
    /// </remarks>
    private async Task<bool> CheckWaitingShotsAsync(
        ITourLocalStore store, TourLocalMetadata meta, CancellationToken ct)
    {
        if (!HasWaitingShots(meta)) return false;

        // Both answers are read once, so every shot in the pass sees the same state even if
        // Settings change mid-pass. Available implies active.
        var active = IsActive;
        var available = active && TextRecognitionAvailable;
        var modified = false;

        foreach (var shot in meta.Shots)
        {
            // Section dividers are never checked.
            if (shot.KindRaw == "section")
            {
                // HasWaitingShots already ignores dividers. Clearing a stray pending mark here
                // just gets it saved off.
                if (shot.PersonalDataCheckPending)
                {
                    shot.PersonalDataCheckPending = false;
                    modified = true;
                }
                continue;
            }

            // A shot goes on only if it is pending, or it was recorded unchecked and recognition
            // can run now.
            if (!shot.PersonalDataCheckPending &&
                !(shot.PersonalDataNotChecked && available)) continue;

            // Switched off since the capture.
            if (!active)
            {
                // PersonalDataNotChecked is left as it was, so an earlier warning stays and no new
                // one is added.
                shot.PersonalDataCheckPending = false;
                modified = true;
                continue;
            }

            // No language installed. Retrying would fail for the same reason every
            // time, so record the absence of the feature instead.
            if (!available)
            {
                shot.PersonalDataCheckPending = false;
                shot.PersonalDataNotChecked = true;
                // Null means no count is known, as opposed to zero items found.
                shot.AutoHiddenCount = null;
                modified = true;
                continue;
            }

            var path = store.GetShotImagePath(meta.Id, shot.Id);
            // Without an image path there is nothing to check, so the mark is dropped rather than
            // retried.
            if (path is null)
            {
                shot.PersonalDataCheckPending = false;
                modified = true;
                continue;
            }

            try
            {
                var image = LoadBitmap(await File.ReadAllBytesAsync(path, ct));
                var doc = new AnnotationDocument();

                // Start from the saved annotations, so what the operator drew is kept.
                var state = await store.LoadAnnotationStateAsync(meta.Id, shot.Id);
                if (state is not null &&
                    SelvafenSerializer.DeserializeFromJson(state) is { } priorState)
                    doc.LoadFromSnapshot(priorState);

                // Null here means Settings or the language changed after the pass began. Throwing
                // sends it to the catch, which keeps the pending mark.
                var count = await ApplyAsync(image, doc, ct)
                            ?? throw new InvalidOperationException("Text recognition is no longer available.");

                // Only touch the picture when something was found or drawn. A
                // screenshot with nothing on it ends the pass exactly as it was.
                if (count > 0 || state is not null)
                {
                    // Draw what the operator marked as well as what was found.
                    var png = new AnnotationRenderer().Render(image, doc)
                              ?? throw new InvalidOperationException("The covered screenshot could not be drawn.");
                    // Picture and annotation state are both saved, so a later pass starts from
                    // what this one drew.
                    await store.SaveAnnotatedAsync(meta.Id, shot.Id, png);
                    await store.SaveAnnotationStateAsync(meta.Id, shot.Id, SelvafenSerializer.SerializeToJson(doc));
                    shot.HasAnnotated = true;
                    // The covered picture still has to be sent.
                    shot.IsDirtyScreenshot = true;
                }

                // Zero is a real result, distinct from null.
                shot.AutoHiddenCount = count;
                shot.PersonalDataCheckPending = false;
                shot.PersonalDataNotChecked = false;
                modified = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation bypasses the metadata save in EnsureCheckedAsync, so flag changes
                // made earlier in this pass are not stored.
                throw;
            }
            catch (Exception ex)
            {
                // Keep the mark, so the next pass tries again. Saving the shot
                // without checking it is not a way round that.
                shot.AutoHiddenCount = null;
                // Set even for shots that were only "not checked", so the next pass retries them
                // whatever the availability.
                shot.PersonalDataCheckPending = true;
                modified = true;
                // Only the exception type is logged. The message and the file path are left out.
                _logger.LogWarning("Personal-data check failed for a SOP screenshot: {Type}", ex.GetType().Name);
            }
        }

        return modified;
    }

    // --------------------------------------------------------------------
    // Pure parts, kept separate so they can be tested on their own
    // --------------------------------------------------------------------

    /// <summary>
    /// One covering per detected item, in canvas units. Boxes too small to see are
    /// skipped.
    /// </summary>
    internal static List<RedactElement> BuildElements(
        IReadOnlyList<PersonalDataBox> boxes, int pixelWidth, int pixelHeight)
    {
        var list = new List<RedactElement>(boxes.Count);
        foreach (var b in boxes)
        {
            var (x, y, right, bottom) = PersonalDataBoxMapping.ToCanvasUnits(b.Box, pixelWidth, pixelHeight);
            var w = right - x;
            var h = bottom - y;
            // Boxes under a hundredth of a canvas unit either way are dropped. A box whose right
            // edge lies before its left one gives a negative width and is dropped too.
            if (w < 0.01 || h < 0.01) continue;
            // The id is the first 12 of a new GUID's 32 hex digits, so ids differ from one pass to
            // the next.
            list.Add(new RedactElement(Guid.NewGuid().ToString("N")[..12], x, y, right, bottom, true));
        }
        return list;
    }

    internal static BitmapSource LoadBitmap(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        var b = new BitmapImage();
        b.BeginInit();
        b.StreamSource = ms;
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed when
        // the method returns.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.EndInit();
        // A frozen bitmap can be read from threads other than the one that made it.
        b.Freeze();
        return b;
    }
}
