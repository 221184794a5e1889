/*
 * Extracts text from a WPF bitmap with the Windows Runtime OCR engine. ExtractTextAsync wraps
 * RunOcrAsync and turns any exception into a logged null, while RunOcrAsync re-encodes the image
 * as PNG, decodes it into a SoftwareBitmap and runs recognition.
 */
#nullable disable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Wok = Windows.Media.Ocr.OcrEngine;

namespace MelbeNor.Capture;

/// <summary>
/// On-device text extraction via the Windows Runtime <c>Windows.Media.Ocr</c>
/// API. Not supported on all platforms.
/// </summary>
internal sealed class OcrEngine
{
    private readonly ILogger<OcrEngine> _logger;

    public OcrEngine(ILogger<OcrEngine> logger) => _logger = logger;

    /// <summary>
    /// Callers get null for a failure and an empty string when no engine exists for the language.
    /// </summary>
    public async Task<string?> ExtractTextAsync(BitmapSource image, string? language = null, CancellationToken ct = default)
    {
        try
        {
            return await RunOcrAsync(image, language, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "OCR failed (may not be supported on this platform)");
            return null;
        }
    }

    private static async Task<string> RunOcrAsync(BitmapSource src, string? lang, CancellationToken ct)
    {
        // Encode to PNG in memory
        var encoder = new PngBitmapEncoder();
        // The WPF image goes through PNG bytes because the WinRT decoder below needs a
        // random-access stream to produce the SoftwareBitmap that RecognizeAsync takes.
        encoder.Frames.Add(BitmapFrame.Create(src));
        byte[] pngBytes;
        using (var ms = new MemoryStream())
        {
            encoder.Save(ms);
            pngBytes = ms.ToArray();
        }

        // A null language picks the engine from the user profile languages; otherwise the string
        // is taken as a language tag.
        Wok? engine = lang is null
            ? Wok.TryCreateFromUserProfileLanguages()
            : Wok.TryCreateFromLanguage(new Windows.Globalization.Language(lang));

        // Both factory methods return null when no engine can be created for the language.
        if (engine is null)
            return string.Empty;

        using var imageStream = new MemoryStream(pngBytes);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(imageStream.AsRandomAccessStream());
        var bitmap = await decoder.GetSoftwareBitmapAsync();

        var result = await engine.RecognizeAsync(bitmap);
        return result.Text;
    }
}
