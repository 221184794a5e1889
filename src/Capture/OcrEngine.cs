/*
 * Runs Windows.Media.Ocr on WPF bitmaps. Each call re-encodes the BitmapSource to PNG in memory
 * and decodes it with the WinRT BitmapDecoder into a SoftwareBitmap, which RecognizeAsync accepts.
 * ExtractTextAsync returns the whole recognised text, while RecognizeLinesAsync splits large
 * images into overlapping tiles planned by OcrTiling and returns word lists per line, with boxes
 * in full-image coordinates. Apart from the logger, nothing is kept between calls: each call
 * creates an engine from the given language tag or, when that is null, from the user profile
 * languages.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using MelbeNor.Core.Privacy;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Capture;

/// <summary>
/// Windows native OCR engine wrapper.
/// Uses Windows.Media.Ocr which is available on Windows 10+.
/// </summary>
internal sealed class OcrEngine
{
    private readonly ILogger<OcrEngine> _logger;

    public OcrEngine(ILogger<OcrEngine> logger) => _logger = logger;

    /// <summary>
    /// Extract text from an image using Windows OCR.
    /// </summary>
    public async Task<string?> ExtractTextAsync(
        System.Windows.Media.Imaging.BitmapSource image,
        string? language = null,
        CancellationToken ct = default)
    {
        try
        {
            return await RunOcrAsync(image, language, ct);
        }
        catch (Exception ex)
        {
            // Any exception is swallowed, so null here means failure, while an empty string from
            // RunOcrAsync means no engine exists for the language.
            _logger.LogDebug(ex, "OCR failed (may not be supported on this platform)");
            return null;
        }
    }

    /// <summary>True when a Windows OCR engine is installed for the language
    /// (default: the user's profile languages).</summary>
    public static bool IsAvailable(string? language = null)
    {
        try
        {
            // Any exception while building the language or engine makes the catch below return
            // false.
            var ocr = language is null
                ? Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                : Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Language(language));
            return ocr is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<string?> RunOcrAsync(
        System.Windows.Media.Imaging.BitmapSource src,
        string? lang,
        CancellationToken ct)
    {
        // Encode to PNG and decode through the WinRT pipeline.
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
        byte[] bytes;
        using (var ms = new MemoryStream())
        {
            encoder.Save(ms);
            // ToArray copies the PNG bytes, so the encoding stream can be disposed before decoding
            // starts.
            bytes = ms.ToArray();
        }

        var ocr = lang is null
            ? Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
            : Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Language(lang));
        if (ocr is null) return string.Empty;

        using var bytesStream = new MemoryStream(bytes);
        // AsRandomAccessStream adapts the .NET stream to the WinRT stream type that the decoder
        // requires.
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(bytesStream.AsRandomAccessStream());
        var img = await decoder.GetSoftwareBitmapAsync();

        var result = await ocr.RecognizeAsync(img);
        return result.Text;
    }

    /// <summary>
    /// Recognise text lines together with each word's bounding box, so the
    /// privacy layer can vet and black out individual PII tokens.
    /// </summary>
    public async Task<IReadOnlyList<IReadOnlyList<PiiWord>>?> RecognizeLinesAsync(
        System.Windows.Media.Imaging.BitmapSource image,
        string? language = null,
        CancellationToken ct = default)
    {
        try
        {
            var ocr = language is null
                ? Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                : Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Language(language));
            if (ocr is null) return null;

            // WinRT refuses inputs over MaxImageDimension, so large captures
            // go through overlapping tiles; small ones are a single full-image pass.
            var maxDim = (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension;
            // The overlap is maxDim / 4 in integer division, for example 1000 pixels for a limit
            // of 4000, so a word cut at one tile's edge can appear whole in the neighbouring tile.
            var tiles = OcrTiling.Plan(image.PixelWidth, image.PixelHeight, maxDim, maxDim / 4);
            var all = new List<IReadOnlyList<PiiWord>>();

            foreach (var tile in tiles)
            {
                ct.ThrowIfCancellationRequested();
                System.Windows.Media.Imaging.BitmapSource src = image;
                // A tile that covers the whole image skips cropping.
                if (tile.W != image.PixelWidth || tile.H != image.PixelHeight)
                {
                    var cropped = new System.Windows.Media.Imaging.CroppedBitmap(
                        image, new System.Windows.Int32Rect(tile.X, tile.Y, tile.W, tile.H));
                    // Freezing makes the crop immutable, so it can be read from whichever thread
                    // the continuation runs on after earlier awaits.
                    cropped.Freeze();
                    src = cropped;
                }

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                // Save leaves the position at the end of the stream, so it is rewound for the
                // decoder to read from the start.
                ms.Position = 0;
                var decoder = await BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
                using var img = await decoder.GetSoftwareBitmapAsync();

                ct.ThrowIfCancellationRequested();
                var result = await ocr.RecognizeAsync(img);

                foreach (var line in result.Lines)
                {
                    var words = new List<PiiWord>(line.Words.Count);
                    foreach (var w in line.Words)
                    {
                        // For example, a word box at (10, 5) in a tile whose X is 3000 becomes
                        // (3010, 5).
                        var r = w.BoundingRect;
                        // Offset tile-local boxes back into full-page coordinates.
                        words.Add(new PiiWord(w.Text,
                            new PiiRect(r.X + tile.X, r.Y + tile.Y, r.Width, r.Height)));
                    }
                    // Each OCR line becomes one list, in tile order and then line order. Results
                    // are not merged, so a word in an overlap may appear once per tile.
                    all.Add(words);
                }
            }
            return all;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming null.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message or stack.
            _logger.LogDebug("Text recognition with word boxes failed: {Type}", ex.GetType().Name);
            return null;
        }
    }
}
